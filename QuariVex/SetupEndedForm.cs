/*
 * Last confirmation step before the import starts. Import moves Program to its next step and Back
 * moves it to the previous one. Cancel, or closing the window, asks whether to leave and, on yes,
 * sets Program.State to AppState.Exit. The _isHiding flag lets a closing that follows a Back or
 * Import click pass without that question.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace QuariVex
{
    /// <summary>
    /// Класс формы окончания подготовки к настройке параметров импорта информации в базу данных АПК "Бастион-2"
    /// </summary>
    public class SetupEndedForm : Form
    {
        /// <summary>
        /// Признак скрытия формы
        /// </summary>
        private bool _isHiding;

        private IContainer components;
        private Panel FooterPanel;
        private Panel startPagePanel;
        private Button NextButton;
        private Button ExportCancelButton;
        private Button LastButton;
        private Panel panel1;
        private Label label4;
        private Label label1;
        private PictureBox warningPictureBox;
        private Label label2;

        #region Конструктор формы окончания подготовки к настройке параметров импорта

        /// <summary>
        /// Констркуктор формы окончания подготовки к настройке параметров импорта информации в базу данных АПК "Бастион-2"
        /// </summary>
        public SetupEndedForm()
        {
            InitializeComponent();
            // The warning picture is taken from the system icon at run time rather than from
            // resources.
            warningPictureBox.Image = SystemIcons.Warning.ToBitmap();
        }

        #endregion

        #region Обработчики событий формы

        #region Любое событие формы

        #region Событие открытия формы

        /// <summary>
        /// Событие открытия формы
        /// </summary>
        private void SetupEndedForm_Shown(object sender, EventArgs e)
        {
            Location = Program.FormLocation;
            // Cleared on each showing, so a form that is shown again asks before it is closed.
            _isHiding = false;
        }

        #endregion

        #endregion

        #region Событие кнопки "Далее"

        /// <summary>
        /// Событие кнопки "Далее"
        /// </summary>
        private void NextButton_Click(object sender, EventArgs e)
        {
            // Program is told to move on before the form hides, and the position is saved for the
            // next form.
            Program.Next();
            Program.FormLocation = Location;
            Hide();
            // Set after hiding, so that the next FormClosing on this form skips the exit question.
            _isHiding = true;
        }

        #endregion

        #region Событие кнопки "Назад"

        /// <summary>
        /// Событие кнопки "Назад"
        /// </summary>
        private void LastButton_Click(object sender, EventArgs e)
        {
            Program.Last();
            Program.FormLocation = Location;
            Hide();
            _isHiding = true;
        }

        #endregion

        #region Событие закрытия формы

        /// <summary>
        /// Событие закрытия формы
        /// </summary>
        private void SetupEndedForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_isHiding)
            {
                // The flag is used once: it is cleared and the closing goes ahead without a
                // question.
                _isHiding = false;
                return;
            }
            // Answering No cancels the closing and the form stays on screen. Yes lets it close and
            // marks the program for exit.
            if (MessageBox.Show("Вы действительно хотите выйти из программы?",
                Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
            {
                e.Cancel = true;
                return;
            }
            Program.State = AppState.Exit;
        }

        #endregion

        #endregion

        #region Кнопки формы

        #region Кнопка "Отмена"

        /// <summary>
        /// Кнопка "Отмена"
        /// </summary>
        private void ExportCancelButton_Click(object sender, EventArgs e)
        {
            // Cancel goes through Close, so it gets the same confirmation as the close button in
            // the caption.
            Close();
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

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(SetupEndedForm));
            FooterPanel = new Panel();
            LastButton = new Button();
            NextButton = new Button();
            ExportCancelButton = new Button();
            startPagePanel = new Panel();
            label2 = new Label();
            warningPictureBox = new PictureBox();
            label1 = new Label();
            panel1 = new Panel();
            label4 = new Label();
            FooterPanel.SuspendLayout();
            startPagePanel.SuspendLayout();
            ((ISupportInitialize)warningPictureBox).BeginInit();
            panel1.SuspendLayout();
            SuspendLayout();
            //
            // FooterPanel
            //
            FooterPanel.Controls.Add(LastButton);
            FooterPanel.Controls.Add(NextButton);
            FooterPanel.Controls.Add(ExportCancelButton);
            FooterPanel.Location = new Point(0, 309);
            FooterPanel.Name = "FooterPanel";
            FooterPanel.Size = new Size(494, 46);
            FooterPanel.TabIndex = 0;
            //
            // LastButton
            //
            LastButton.Location = new Point(199, 11);
            LastButton.Name = "LastButton";
            LastButton.Size = new Size(75, 23);
            LastButton.TabIndex = 2;
            LastButton.Text = "Назад";
            LastButton.UseVisualStyleBackColor = true;
            LastButton.Click += LastButton_Click;
            //
            // NextButton
            //
            NextButton.Location = new Point(280, 11);
            NextButton.Name = "NextButton";
            NextButton.Size = new Size(121, 23);
            NextButton.TabIndex = 0;
            NextButton.Text = "Импортировать";
            NextButton.UseVisualStyleBackColor = true;
            NextButton.Click += NextButton_Click;
            //
            // ExportCancelButton
            //
            ExportCancelButton.Location = new Point(407, 11);
            ExportCancelButton.Name = "ExportCancelButton";
            ExportCancelButton.Size = new Size(75, 23);
            ExportCancelButton.TabIndex = 1;
            ExportCancelButton.Text = "Отмена";
            ExportCancelButton.UseVisualStyleBackColor = true;
            ExportCancelButton.Click += ExportCancelButton_Click;
            //
            // startPagePanel
            //
            startPagePanel.Controls.Add(label2);
            startPagePanel.Controls.Add(warningPictureBox);
            startPagePanel.Controls.Add(label1);
            startPagePanel.Controls.Add(panel1);
            startPagePanel.Location = new Point(0, 0);
            startPagePanel.Name = "startPagePanel";
            startPagePanel.Size = new Size(493, 312);
            startPagePanel.TabIndex = 1;
            //
            // label2
            //
            label2.Location = new Point(86, 140);
            label2.Name = "label2";
            label2.Size = new Size(361, 33);
            label2.TabIndex = 3;
            label2.Text = "Во время выполнения операция не может быть приостановлена или отменена.";
            //
            // warningPictureBox
            //
            warningPictureBox.Location = new Point(44, 136);
            warningPictureBox.Name = "warningPictureBox";
            warningPictureBox.Size = new Size(36, 36);
            warningPictureBox.TabIndex = 2;
            warningPictureBox.TabStop = false;
            //
            // label1
            //
            label1.Location = new Point(41, 81);
            label1.Name = "label1";
            label1.Size = new Size(413, 47);
            label1.TabIndex = 1;
            label1.Text = "Нажмите кнопку \"Импортировать\", чтобы начать импорт. Нажмите кнопку \"Назад\", чтобы проверить или изменить параметры импорта. Нажмите кнопку \"Отмена\", чтобы выйти из утилиты импорта.";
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
            label4.Location = new Point(24, 22);
            label4.Name = "label4";
            label4.Size = new Size(259, 20);
            label4.TabIndex = 0;
            label4.Text = "Всё готово к импорту данных";
            //
            // SetupEndedForm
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
            Name = "SetupEndedForm";
            Text = "Утилита импорта данных в АПК \"Бастион-2\"";
            FormClosing += SetupEndedForm_FormClosing;
            Shown += SetupEndedForm_Shown;
            FooterPanel.ResumeLayout(false);
            startPagePanel.ResumeLayout(false);
            ((ISupportInitialize)warningPictureBox).EndInit();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
