/*
 * Shows the progress of a data import that runs on a background task while this form stays
 * responsive. When the form is shown, it subscribes to the static Logger events and then starts
 * Importer.Import with Program.ExportFolder. The importer reports through those events from its
 * worker thread, and every handler re-enters itself on the UI thread before it touches any
 * control. A main-operation start sets the total, and each sub-operation start advances the
 * counter, the label and the bar. The end or failure event hands control to Program and hides the
 * form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using VersionConverter;

namespace QuariVex
{
    /// <summary>
    /// Класс формы прогресса процесса импорта информации в базу данных АПК "Бастион-2"
    /// </summary>
    public class ImportProgressForm : Form
    {
        /// <summary>
        /// Константа, отключающая кнопку закрытия формы
        /// </summary>
        private const int CpNocloseButton = 0x200;

        /// <summary>
        /// Свойства, отключающие кнопку закрытия формы
        /// </summary>
        protected override CreateParams CreateParams
        {
            // Adds the window class style 0x200 to the parameters used when the handle is created,
            // so the close button in the caption is disabled and the import cannot be interrupted
            // from there.
            get
            {
                CreateParams myCp = base.CreateParams;
                myCp.ClassStyle = myCp.ClassStyle | CpNocloseButton;
                return myCp;
            }
        }

        /// <summary>
        /// Количество основных операций, для выполнения которых требуется выполнить несколько дополнительных операций
        /// </summary>
        private int _maxOperationCount;

        /// <summary>
        /// Номер текущей дополнительной операции
        /// </summary>
        private int _currentOperationCount;

        private IContainer components;
        private Panel FooterPanel;
        private Panel startPagePanel;
        private Button ExportCancelButton;
        private Panel panel1;
        private Label label4;
        private FolderBrowserDialog exportFolderBrowserDialog;
        private GroupBox groupBox1;
        private Label OverAllStateLabel;
        private ProgressBar OverAllProgressBar;
        private TextBox logTextBox;
        private ProgressBar progressBar1;

        #region Конструктор формы импорта

        /// <summary>
        /// Конструктор формы прогресса процесса импорта информации в базу данных АПК "Бастион-2"
        /// </summary>
        public ImportProgressForm()
        {
            InitializeComponent();
        }

        #endregion

        #region Обработчики событий формы

        #region Любое событие формы

        #region Событие открытия формы

        /// <summary>
        /// Событие открытия формы
        /// </summary>
        private void ImportProgressForm_Shown(object sender, EventArgs e)
        {
            // Opens at the position the previous step stored, so the steps appear in one place.
            Location = Program.FormLocation;

            // Handlers are attached before the import task starts, so no early event is raised
            // with nobody listening.
            Logger.OnNewMessage += OnNewMessage;
            Logger.OnMainOperationStarted += OnMainOperationStarted;
            Logger.OnOperationStarted += OnOperationStarted;
            Logger.OnMainOperationEnded += OnMainOperationEnded;
            Logger.OnMainOperationFailed += OnMainOperationFailed;

            // The import runs off the UI thread, so its events arrive on a worker thread.
            var import = new Task(() =>
            {
                Importer.Import(Program.ExportFolder);
            });
            import.Start();
        }

        #endregion

        #endregion

        #region Обработчики событий процесса импорта

        /// <summary>
        /// Обработчик событий, возникающих в случае получения новой информации о текущем процессе импорта
        /// </summary>
        /// <param name="message">Информация о текущем процессе импорта</param>
        private void OnNewMessage(string message)
        {
            // When called from the worker, the method re-runs itself on the UI thread through
            // Invoke and returns, because controls may only be changed there. Invoke waits, so
            // messages are appended in the order they were raised.
            if (InvokeRequired)
            {
                Invoke(new Logger.LogEventHandler(OnNewMessage), message);
                return;
            }
            // Messages are appended exactly as given, so any line break must be part of the
            // message.
            logTextBox.Text += message;
            // Moving the caret to the end and scrolling keeps the newest text in view.
            logTextBox.SelectionStart = logTextBox.Text.Length;
            logTextBox.ScrollToCaret();
        }

        /// <summary>
        /// Обработчик событий, возникающих в случае запуска основной операции процесса импорта
        /// </summary>
        /// <param name="name">Имя основной операции</param>
        /// <param name="operationsCount">Количество дополнительных операций, для выполнения основной операции</param>
        private void OnMainOperationStarted(string name, int operationsCount)
        {
            if (InvokeRequired)
            {
                Invoke(new Logger.MainOperationStartedHandler(OnMainOperationStarted), name, operationsCount);
                return;
            }
            // Sets the scale of the overall bar. With operationsCount 5, the bar runs from 0 to 5
            // and the label later reads 1 of 5 through 5 of 5.
            _maxOperationCount = operationsCount;
            OverAllProgressBar.Maximum = _maxOperationCount;
        }

        /// <summary>
        /// Обработчик событий, возникающих в случае начала выполнения дополнительной операции процесса импорта
        /// </summary>
        /// <param name="name">Имя дополнительной операции</param>
        private void OnOperationStarted(string name, Logger.OperationProgressType operationProgressType)
        {
            if (InvokeRequired)
            {
                Invoke(new Logger.OperationStartedHandler(OnOperationStarted), name, operationProgressType);
                return;
            }
            // Incrementing before display makes the first sub-operation show as number 1 and fill
            // the bar by one step.
            ++_currentOperationCount;
            OverAllStateLabel.Text = $"Выполнение операции {_currentOperationCount} из {_maxOperationCount}: {name}";
            OverAllProgressBar.Value = _currentOperationCount;
        }

        /// <summary>
        /// Обработчик событий, возникающих в случае ошибки при импорте данных
        /// </summary>
        /// <param name="message">Сообщение о возникновении ошибки</param>
        private void OnMainOperationFailed(string message)
        {
            if (InvokeRequired)
            {
                Invoke(new Logger.MainOperationFailed(OnMainOperationFailed), message);
                return;
            }
            // The failure message goes to Program, the current position is kept for the next form,
            // and this form is hidden rather than closed.
            Program.Fail(message);
            Program.FormLocation = Location;
            Hide();
        }

        /// <summary>
        /// Обработчик событий, возникающих в случае успешного завершения процесса импорта
        /// </summary>
        private void OnMainOperationEnded()
        {
            if (InvokeRequired)
            {
                Invoke(new Logger.MainOperationEndedHandler(OnMainOperationEnded));
                return;
            }
            // Success moves the program to its next step. As on failure, the position is saved
            // before hiding.
            Program.Next();
            Program.FormLocation = Location;
            Hide();
        }

        #endregion

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The Cancel button is created disabled and has no click handler, and
        /// Shown, which starts the import, is the only form event hooked here.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(ImportProgressForm));
            FooterPanel = new Panel();
            ExportCancelButton = new Button();
            startPagePanel = new Panel();
            logTextBox = new TextBox();
            groupBox1 = new GroupBox();
            progressBar1 = new ProgressBar();
            OverAllStateLabel = new Label();
            OverAllProgressBar = new ProgressBar();
            panel1 = new Panel();
            label4 = new Label();
            exportFolderBrowserDialog = new FolderBrowserDialog();
            FooterPanel.SuspendLayout();
            startPagePanel.SuspendLayout();
            groupBox1.SuspendLayout();
            panel1.SuspendLayout();
            SuspendLayout();
            //
            // FooterPanel
            //
            FooterPanel.Controls.Add(ExportCancelButton);
            FooterPanel.Location = new Point(0, 309);
            FooterPanel.Name = "FooterPanel";
            FooterPanel.Size = new Size(494, 46);
            FooterPanel.TabIndex = 0;
            //
            // ExportCancelButton
            //
            ExportCancelButton.Enabled = false;
            ExportCancelButton.Location = new Point(407, 11);
            ExportCancelButton.Name = "ExportCancelButton";
            ExportCancelButton.Size = new Size(75, 23);
            ExportCancelButton.TabIndex = 0;
            ExportCancelButton.Text = "Отмена";
            ExportCancelButton.UseVisualStyleBackColor = true;
            //
            // startPagePanel
            //
            startPagePanel.Controls.Add(logTextBox);
            startPagePanel.Controls.Add(groupBox1);
            startPagePanel.Controls.Add(panel1);
            startPagePanel.Location = new Point(0, 0);
            startPagePanel.Name = "startPagePanel";
            startPagePanel.Size = new Size(493, 312);
            startPagePanel.TabIndex = 1;
            //
            // logTextBox
            //
            logTextBox.Location = new Point(34, 146);
            logTextBox.Multiline = true;
            logTextBox.Name = "logTextBox";
            logTextBox.ReadOnly = true;
            logTextBox.ScrollBars = ScrollBars.Both;
            logTextBox.Size = new Size(422, 157);
            logTextBox.TabIndex = 2;
            //
            // groupBox1
            //
            groupBox1.Controls.Add(progressBar1);
            groupBox1.Controls.Add(OverAllStateLabel);
            groupBox1.Controls.Add(OverAllProgressBar);
            groupBox1.Location = new Point(34, 76);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(422, 64);
            groupBox1.TabIndex = 1;
            groupBox1.TabStop = false;
            groupBox1.Text = "Импорт данных";
            //
            // progressBar1
            //
            progressBar1.Location = new Point(6, 70);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new Size(407, 23);
            progressBar1.TabIndex = 2;
            //
            // OverAllStateLabel
            //
            OverAllStateLabel.AutoSize = true;
            OverAllStateLabel.Location = new Point(6, 46);
            OverAllStateLabel.Name = "OverAllStateLabel";
            OverAllStateLabel.Size = new Size(0, 13);
            OverAllStateLabel.TabIndex = 1;
            //
            // OverAllProgressBar
            //
            OverAllProgressBar.Location = new Point(9, 20);
            OverAllProgressBar.Name = "OverAllProgressBar";
            OverAllProgressBar.Size = new Size(407, 23);
            OverAllProgressBar.TabIndex = 0;
            //
            // panel1
            //
            panel1.BackgroundImage = (Image)resources.GetObject("panel1.BackgroundImage");
            panel1.Controls.Add(label4);
            panel1.Location = new Point(0, 0);
            panel1.Name = "panel1";
            panel1.Size = new Size(492, 60);
            panel1.TabIndex = 0;
            //
            // label4
            //
            label4.AutoSize = true;
            label4.BackColor = Color.White;
            label4.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, (byte)204);
            label4.Location = new Point(30, 21);
            label4.Name = "label4";
            label4.Size = new Size(140, 20);
            label4.TabIndex = 0;
            label4.Text = "Импорт данных";
            //
            // ImportProgressForm
            //
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(494, 355);
            Controls.Add(startPagePanel);
            Controls.Add(FooterPanel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ImportProgressForm";
            Text = "Утилита импорта данных в АПК \"Бастион-2\"";
            Shown += ImportProgressForm_Shown;
            FooterPanel.ResumeLayout(false);
            startPagePanel.ResumeLayout(false);
            startPagePanel.PerformLayout();
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
