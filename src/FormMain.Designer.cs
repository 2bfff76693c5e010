namespace TrainTimeTable
{
}
