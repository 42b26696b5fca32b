/*
 * Runs a one-off maintenance pass from a small window. Clicking start resets the progress bar,
 * swaps which button is enabled and launches a BackgroundWorker. On that background thread the
 * code truncates two tables, loads the object list and calls LoadForML on each object's sensor
 * manager, reporting progress as it goes. The Set helpers marshal every label and progress-bar
 * update onto the UI thread. Cancelling only raises a flag, which the loop checks once per object.
 */
using NORTALIN;
using NORTALIN.Base;
using System;
using System.Windows.Forms;

namespace UpdateUtils
{
    public class MainForm : Form
    {
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label SensNullProgresslabel;
        private System.Windows.Forms.ProgressBar progressBar3101;
        private System.Windows.Forms.Button button3101Start;
        private System.Windows.Forms.Label label1;
        private System.ComponentModel.BackgroundWorker backgroundWorker3101;
        private Label currentStatelabel;
        private Button button3101Cancel;
        private System.ComponentModel.IContainer components = null;

        public MainForm()
        {
            InitializeComponent();
        }

        private String rootPath()
        {
            // Takes the parent of the folder the executable runs from, so an app started from
            // root\bin resolves to root.
            return new System.IO.DirectoryInfo(Application.StartupPath).Parent.FullName;
        }

        private FMWork createWorker()
        {
            // A new FMWork is built on each call, but the two static references are assigned only
            // while they are still null, so the first worker created keeps them.
            var worker = new FMWork("UpdateUtils", rootPath(), "ru-ru");
            if (NORTALIN.Web.WebStatic.lang == null)
                NORTALIN.Web.WebStatic.lang = new FMLang(worker,
                    System.IO.Path.Combine(rootPath(), "Localization"), "CommonString");
            if (NORTALIN.Reference.fmReferenceBase.worker == null)
                NORTALIN.Reference.fmReferenceBase.worker = worker;
            return worker;
        }

        private void disposeWorker(FMWork worker)
        {
            // Any exception thrown while disposing is swallowed, so cleanup never fails the
            // caller.
            try
            {
                if (worker != null)
                {
                    worker.Dispose();
                    worker = null;
                }
            }
            catch (Exception)
            {
            }
        }

        private void backgroundWorker3101_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Runs on the BackgroundWorker thread, so every UI change below goes through the
            // Invoke-based helpers.
            var worker1 = createWorker();
            worker1.AddDebug("Start fill nulls. version 3.10.1");

            SetCurrentStateLabelText("Очистка старых таблиц");
            //Сброс старых логов
            worker1.Execute("truncate table f_sensors_nulls", "");
            worker1.Execute("truncate table f_sensors_nulls2", "");

            // The UTC start time is used for the elapsed time in the final status label and debug
            // entry.
            var dt = DateTime.UtcNow;

            SetCurrentStateLabelText("Загрузка списка объектов");

            var worker = new BaseManager(worker1);
            var objManager = new ObjectsManager(worker);
            objManager.SetWorkWeb("ru-ru");

            int i = 0;
            // Shows "0 / N" before the first object, so the bar's Maximum is set before any
            // progress arrives.
            SetProgressLabelText($"{i} / {objManager.Objs.Count}");
            SetProgressBarValues(objManager.Objs.Count, i);

            // Обработка каждого объекта
            foreach (FObject o in objManager.Objs)
            {
                // The flag is checked only between objects, so an object already in LoadForML
                // finishes first. After a break, the summary still runs and reports the count i
                // reached.
                if (backgroundWorker3101.CancellationPending) break;
            
                SetCurrentStateLabelText("Обработка объекта. Id: " + o.oid +
                    ". Имя: " + o.object_name);
                o.sensorManager.LoadForML();
                // Отчёт о прогрессе
                i++;
                SetProgressLabelText($"{i} / {objManager.Objs.Count}");
                SetProgressBarValues(objManager.Objs.Count, i);
            }
            SetCurrentStateLabelText("Обработка завершена. Общее время: " +
                (DateTime.UtcNow - dt).ToString());
            worker1.AddDebug("Fill nulls ended. version 3.10.1", i.ToString(), (DateTime.UtcNow - dt).ToString());
            // Buttons are re-enabled here and again in RunWorkerCompleted, and repeating this has
            // no further effect.
            EnableDisableButtons(true);
            disposeWorker(worker1);
        }

        private void EnableDisableButtons(Boolean enable)
        {
            // Invoke is synchronous, so the background thread waits until the UI thread has
            // applied the change.
            if (InvokeRequired)
            {
                var del = new MethodInvoker(() =>
                {
                    EnableDisableButtons(enable);
                }
                    );
                Invoke(del);
            }
            else
            {
                button3101Start.Enabled = enable;
                button3101Cancel.Enabled = !enable;
            }
        }

        private void button3101_Click(object sender, EventArgs e)
        {
            // The bar is reset on the UI thread before the worker starts, so a second run doesn't
            // begin at the last value.
            progressBar3101.Value = 0;
            backgroundWorker3101.RunWorkerAsync();
            // Disabling Start right after launch keeps RunWorkerAsync from being called while the
            // worker is busy.
            EnableDisableButtons(false);
        }

        private void SetCurrentStateLabelText(String v)
        {
            try
            {
                if (InvokeRequired)
                {
                    var del = new MethodInvoker(() =>
                    {
                        SetCurrentStateLabelText(v);
                    });
                    Invoke(del);
                    return;
                }
                // Prefixes the message with local time, for example "[..] Обработка завершена".
                currentStatelabel.Text = $"[{DateTime.Now}] {v}";
                // DoEvents pumps pending messages so the label repaints at once.
                Application.DoEvents();
            }
            catch
            {
            }
        }

        private void SetProgressLabelText(String v)
        {
            try
            {
                if (InvokeRequired)
                {
                    var del = new MethodInvoker(() =>
                    {
                        SetProgressLabelText(v);
                    });
                    Invoke(del);
                    return;
                }
                SensNullProgresslabel.Text = v;
                System.Windows.Forms.Application.DoEvents();
            }
            catch
            {
            }
        }

        private void SetProgressBarValues(int max, int val)
        {
            try
            {
                if (InvokeRequired)
                {
                    var del = new MethodInvoker(() =>
                    {
                        SetProgressBarValues(max, val);
                    });
                    Invoke(del);
                    return;
                }
                // Maximum is set before Value so Value stays in range. With zero objects, both are
                // 0.
                if (progressBar3101.Maximum != max)
                    progressBar3101.Maximum = max;
                // An out-of-range value throws, and the surrounding catch swallows it like any
                // other failure in these helpers.
                progressBar3101.Value = val;
                System.Windows.Forms.Application.DoEvents();
            }
            catch
            {
            }
        }

        private void button3101Cancel_Click(object sender, EventArgs e)
        {
            // CancelAsync only sets CancellationPending. It works because
            // WorkerSupportsCancellation is turned on in InitializeComponent.
            if (backgroundWorker3101.IsBusy)
                backgroundWorker3101.CancelAsync();
        }

        private void backgroundWorker3101_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread once DoWork returns, whether it finished, broke out on cancel
            // or threw.
            EnableDisableButtons(true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The cancel button starts disabled and becomes enabled only through
        /// EnableDisableButtons(false).
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.button3101Start = new System.Windows.Forms.Button();
            this.progressBar3101 = new System.Windows.Forms.ProgressBar();
            this.SensNullProgresslabel = new System.Windows.Forms.Label();
            this.backgroundWorker3101 = new System.ComponentModel.BackgroundWorker();
            this.currentStatelabel = new System.Windows.Forms.Label();
            this.button3101Cancel = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.button3101Cancel);
            this.groupBox1.Controls.Add(this.currentStatelabel);
            this.groupBox1.Controls.Add(this.SensNullProgresslabel);
            this.groupBox1.Controls.Add(this.progressBar3101);
            this.groupBox1.Controls.Add(this.button3101Start);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Dock = System.Windows.Forms.DockStyle.Top;
            this.groupBox1.Location = new System.Drawing.Point(0, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(509, 119);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Версия 3.10.1";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 30);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(305, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Обработка датчиков, по которым никогда не было данных";
            // 
            // button3101Start
            // 
            this.button3101Start.Location = new System.Drawing.Point(345, 25);
            this.button3101Start.Name = "button3101Start";
            this.button3101Start.Size = new System.Drawing.Size(75, 23);
            this.button3101Start.TabIndex = 1;
            this.button3101Start.Text = "Обработать";
            this.button3101Start.UseVisualStyleBackColor = true;
            this.button3101Start.Click += new System.EventHandler(this.button3101_Click);
            // 
            // progressBar3101
            // 
            this.progressBar3101.Location = new System.Drawing.Point(15, 58);
            this.progressBar3101.Name = "progressBar3101";
            this.progressBar3101.Size = new System.Drawing.Size(302, 23);
            this.progressBar3101.TabIndex = 2;
            // 
            // SensNullProgresslabel
            // 
            this.SensNullProgresslabel.AutoSize = true;
            this.SensNullProgresslabel.Location = new System.Drawing.Point(323, 63);
            this.SensNullProgresslabel.Name = "SensNullProgresslabel";
            this.SensNullProgresslabel.Size = new System.Drawing.Size(30, 13);
            this.SensNullProgresslabel.TabIndex = 3;
            this.SensNullProgresslabel.Text = "0 / 0";
            // 
            // backgroundWorker3101
            // 
            this.backgroundWorker3101.WorkerSupportsCancellation = true;
            this.backgroundWorker3101.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker3101_DoWork);
            this.backgroundWorker3101.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker3101_RunWorkerCompleted);
            // 
            // currentStatelabel
            // 
            this.currentStatelabel.AutoSize = true;
            this.currentStatelabel.Location = new System.Drawing.Point(12, 94);
            this.currentStatelabel.Name = "currentStatelabel";
            this.currentStatelabel.Size = new System.Drawing.Size(41, 13);
            this.currentStatelabel.TabIndex = 3;
            this.currentStatelabel.Text = "Статус";
            // 
            // button3101Cancel
            // 
            this.button3101Cancel.Enabled = false;
            this.button3101Cancel.Location = new System.Drawing.Point(426, 25);
            this.button3101Cancel.Name = "button3101Cancel";
            this.button3101Cancel.Size = new System.Drawing.Size(75, 23);
            this.button3101Cancel.TabIndex = 4;
            this.button3101Cancel.Text = "Прервать обработку";
            this.button3101Cancel.UseVisualStyleBackColor = true;
            this.button3101Cancel.Click += new System.EventHandler(this.button3101Cancel_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(509, 123);
            this.Controls.Add(this.groupBox1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Сервисные работы перед обновлениями";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
