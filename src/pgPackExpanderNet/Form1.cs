/*
 * Drives extraction of a .pak from a dialog. The run button picks a source through
 * MyBackgroundWorkerArgs. A BackgroundWorker then opens the pack and calls OnExecute for each
 * entry while reporting progress. The completion handler maps error, cancel and success to the
 * dialog result and closes the form. args also serves as the flag that a run has started.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Oblabex.Func;

namespace pgPackExpanderNet
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        MyBackgroundWorkerArgs args;

        public Form1()
        {
            InitializeComponent();
            args = null;
        }

        private void button_exit_Click(object sender, EventArgs e)
        {
            // While a run is active, this button only requests cancellation. The worker then
            // completes as cancelled and the completion handler closes the form.
            if (this.backgroundWorker1.IsBusy)
            {
                this.backgroundWorker1.CancelAsync();
                return;
            }
            this.Close();
        }

        private void button_run_Click(object sender, EventArgs e)
        {
            // A non-null args means a run has already started, so further clicks are ignored.
            if (args == null)
                this.button_run.Text = "実行中";
            else
                return;

            // The client height is 105 and the progress bar sits at y 113, so the form grows by 38
            // to show it.
            this.Height += 38;
            args = new MyBackgroundWorkerArgs();
            args.Init();
            // The three checks are tried in order and the first that succeeds wins. If all fail,
            // Err is shown and the form is reset so the button can be pressed again.
            if (!args.Check_local_packed() && !args.Check_local_zip() && !args.Check_resource())
            {
                MessageBox.Show(args.Err);
                this.Height -= 38;
                this.button_run.Text = "実行";
                args = null;
                return;
            }

            this.progressBar1.Minimum = 0;
            this.progressBar1.Maximum = 100;
            this.progressBar1.Value = 0;

            backgroundWorker1.RunWorkerAsync(args);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            //以下を設定しないとエラーが発生
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.WorkerSupportsCancellation = true;
        }

        private void backgroundWorker1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            //以下を付加することで Cancel イベントが発生
            BackgroundWorker worker = (BackgroundWorker)sender;
            MyBackgroundWorkerArgs args = (MyBackgroundWorkerArgs)e.Argument;

            AFileIO pack;//現在はファイルパックのみの前提。
            // Without a stream, the pack is opened from the path in Src; with one, Src is the
            // destination folder for that stream.
            if (args.Fr == null)
            {
                pack = new AFilePackReader(args.Src);
            }
            else
            {
                pack = new AFilePackReader(args.Fr, args.Src);
            }
            for (int i = 0; i < pack.Count(); i++)
            {
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    args.OnCancel();
                    return;
                }

                args.OnExecute(pack, i);

                //can report progress here
                int progressPercentage = i * 100 / pack.Count();
                // With 4 entries this reports 0, 25, 50 and 75; the loop never reports 100.
                worker.ReportProgress(progressPercentage);
            }

            e.Result = args;
        }

        private void backgroundWorker1_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // Clamps the reported percentage into the bar's range, since a Value outside
            // Minimum..Maximum throws.
            if (e.ProgressPercentage < this.progressBar1.Minimum)
                this.progressBar1.Value = this.progressBar1.Minimum;
            else {
                if (this.progressBar1.Maximum < e.ProgressPercentage)
                    this.progressBar1.Value = this.progressBar1.Maximum;
                else
                    this.progressBar1.Value = e.ProgressPercentage;
            }
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show(this, String.Format("エラーが発生しました。\n\n{0}", e.Error.Message), "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.DialogResult = DialogResult.Abort;//強制終了表現
            }
            else if (e.Cancelled)
            {
                this.DialogResult = DialogResult.Cancel;
            }
            else {
                // Result is read only on success, so OnEnd runs only after every entry was
                // processed.
                MyBackgroundWorkerArgs args = (MyBackgroundWorkerArgs)e.Result;
                args.OnEnd();
                this.DialogResult = DialogResult.OK;
            }
            Close();
        }
    }
}
