/*
 * Builds a fixed-size settings dialog with two check boxes (remarks shown, GPS used) and two font
 * lists, each placed at an absolute pixel position in the constructor. The form holds no settings
 * of its own. Nothing here fills the font lists or reads the controls; they are public so that
 * whoever shows the dialog can do both. OK and Cancel close it with DialogResult.OK or Cancel, and
 * Enter and Escape act as those two buttons.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TrainTimeTable
{
    /// <summary>
    /// 設定画面（備考表示、GPS使用、電光掲示板のFont）
    /// </summary>
    public class FormConfig : Form
    {
        public CheckBox chk_Remark = new CheckBox();
        public CheckBox chk_UseGps = new CheckBox();
        public ComboBox cmb_RemarkFont = new ComboBox();
        public ComboBox cmb_TimeFont = new ComboBox();
        private Label lbl_RemarkFont = new Label();
        private Label lbl_TimeFont = new Label();
        private Button btn_OK = new Button();
        private Button btn_Cancel = new Button();

        public FormConfig()
        {
            Text = "設定";
            ClientSize = new Size(240, 220);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;

            chk_Remark.Text = "備考を表示する";
            chk_Remark.SetBounds(10, 10, 220, 24);
            chk_UseGps.Text = "GPSを使用する";
            chk_UseGps.SetBounds(10, 40, 220, 24);
            lbl_RemarkFont.Text = "備考のFont";
            lbl_RemarkFont.SetBounds(10, 72, 220, 18);
            // DropDownList lets the user pick only an entry already in the list, so nothing can be
            // chosen until items are added from outside this class.
            cmb_RemarkFont.DropDownStyle = ComboBoxStyle.DropDownList;
            cmb_RemarkFont.SetBounds(10, 92, 220, 24);
            lbl_TimeFont.Text = "時刻のFont";
            lbl_TimeFont.SetBounds(10, 122, 220, 18);
            cmb_TimeFont.DropDownStyle = ComboBoxStyle.DropDownList;
            cmb_TimeFont.SetBounds(10, 142, 220, 24);

            btn_OK.Text = "OK";
            btn_OK.DialogResult = DialogResult.OK;
            btn_OK.SetBounds(40, 182, 88, 26);
            btn_Cancel.Text = "キャンセル";
            btn_Cancel.DialogResult = DialogResult.Cancel;
            btn_Cancel.SetBounds(142, 182, 88, 26);
            AcceptButton = btn_OK;
            CancelButton = btn_Cancel;

            Controls.AddRange(new Control[] { chk_Remark, chk_UseGps, lbl_RemarkFont, cmb_RemarkFont, lbl_TimeFont, cmb_TimeFont, btn_OK, btn_Cancel });
        }
    }
}
