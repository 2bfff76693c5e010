namespace TrainTimeTable
{
    /// <summary>
    /// 設定（config.xml に XmlSerializer で保存）
    /// </summary>
    public class ClassConfig
    {
        //リストに備考（種別・行先の頭文字）を表示するか
        public bool Remark;

        //GPSを使用するか
        public bool UseGps;

        //電光掲示板の種別・行先のFont名
        public string RemarkFont;
    }
}
