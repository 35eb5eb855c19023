using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
#if WINDOWS_WPF
using System.Windows.Forms.Integration;
using static Autofac.ResolutionExtensions;
#endif
using VersionConverter.Common;

namespace QuariVex
{
    /// <summary>
    /// Класс формы параметров импорта информации в базу данных АПК "Бастион-2"
    /// </summary>
    public class ImportParametersForm : Form
    {
        /// <summary>
        /// Подписи полей параметров подключения к базе данных
        /// </summary>
        private static readonly Dictionary<string, string> FieldCaptions = new Dictionary<string, string>
        {
            { "Host", "Сервер:" },
            { "Port", "Порт:" },
            { "DatabaseName", "База данных:" },
            { "ServiceName", "Имя службы:" },
            { "UserName", "Пользователь:" },
            { "Password", "Пароль:" }
        };

        /// <summary>
        /// Признак скрытия формы
        /// </summary>
        private bool _isHiding;

        private IContainer components;
        private Panel FooterPanel;
        private Panel startPagePanel;
        private Button NextButton;
        private Button ExportCancelButton;
        private Panel panel1;
        private Label label4;
        private Label exportFolderLabel;
        private TextBox exportFolderTextBox;
        private Button exportFolderButton;
        private Label providerLabel;
        private ComboBox providerComboBox;
        private CheckBox migrateVideoDriverCheckBox;
        private FolderBrowserDialog exportFolderBrowserDialog;

        #region Конструктор формы параметров импорта

        /// <summary>
        /// Конструктор формы параметров импорта информации в базу данных АПК "Бастион-2"
        /// </summary>
        /// <param name="viewModels">Параметры подключения к базам данных, по одному на поставщика</param>
        public ImportParametersForm(IEnumerable<IDatabaseProviderViewModel> viewModels)
        {
            InitializeComponent();
            foreach (var viewModel in viewModels)
            {
                providerComboBox.Items.Add(viewModel);
                startPagePanel.Controls.Add(CreateConnectionPanel(viewModel));
            }
            if (providerComboBox.Items.Count > 0)
                providerComboBox.SelectedIndex = 0;
        }

        #endregion

        #region Поля параметров подключения

        /// <summary>
        /// One label and text box per public writable string or int property of the view model,
        /// bound both ways to it. The rows are laid out like the provider's row above them, which
        /// the form has already scaled.
        /// </summary>
        private Panel CreateConnectionPanel(IDatabaseProviderViewModel viewModel)
        {
            var top = providerComboBox.Bottom + 6;
            var rowHeight = exportFolderTextBox.Height + 6;
            var panel = new Panel
            {
                Location = new Point(providerLabel.Left, top),
                Size = new Size(providerComboBox.Right - providerLabel.Left, migrateVideoDriverCheckBox.Top - top),
                TabIndex = 6,
                Tag = viewModel,
                Visible = false
            };
#if WINDOWS_WPF
            // The provider's own view, registered under the view model's full type name, stands in
            // the place of the generated fields and edits the same view model instance.
            panel.Controls.Add(new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = new System.Windows.Controls.ScrollViewer
                {
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                    Content = Program.Container.ResolveNamed<IView>(viewModel.GetType().FullName)
                }
            });
            return panel;
#else
            var properties = viewModel.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(x => x.GetSetMethod() != null && (x.PropertyType == typeof(string) || x.PropertyType == typeof(int)));
            var row = 0;
            foreach (var property in properties)
            {
                var label = new Label
                {
                    Location = new Point(0, row * rowHeight + providerLabel.Top - providerComboBox.Top),
                    Size = providerLabel.Size,
                    Text = FieldCaptions.TryGetValue(property.Name, out var caption) ? caption : property.Name + ":"
                };
                var textBox = new TextBox
                {
                    Location = new Point(providerComboBox.Left - providerLabel.Left, row * rowHeight),
                    Width = providerComboBox.Width,
                    Text = Convert.ToString(property.GetValue(viewModel)),
                    TabIndex = row
                };
                if (property.Name == "Password")
                    textBox.PasswordChar = '*';

                // The flag keeps the view model's echo of an edit from rewriting the text being typed.
                var updating = false;
                textBox.TextChanged += (sender, e) =>
                {
                    updating = true;
                    property.SetValue(viewModel, property.PropertyType == typeof(int)
                        ? (object)(int.TryParse(textBox.Text, out var number) ? number : 0)
                        : textBox.Text);
                    updating = false;
                };
                if (viewModel is INotifyPropertyChanged notifier)
                {
                    notifier.PropertyChanged += (sender, e) =>
                    {
                        if (!updating && e.PropertyName == property.Name)
                            textBox.Text = Convert.ToString(property.GetValue(viewModel));
                    };
                }

                panel.Controls.Add(label);
                panel.Controls.Add(textBox);
                row++;
            }
            return panel;
#endif
        }

        #endregion

        #region Обработчики событий формы

        #region Событие открытия формы

        /// <summary>
        /// Событие открытия формы
        /// </summary>
        private void ImportParametersForm_Shown(object sender, EventArgs e)
        {
            Location = Program.FormLocation;
            // Reset on every show, because the form is hidden and shown again when the user
            // returns with "Назад".
            _isHiding = false;
        }

        #endregion

        #region Событие выбора базы данных

        /// <summary>
        /// Событие выбора базы данных: показывает поля параметров подключения выбранной базы данных
        /// </summary>
        private void ProviderComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            foreach (var panel in startPagePanel.Controls.OfType<Panel>().Where(x => x.Tag is IDatabaseProviderViewModel))
                panel.Visible = panel.Tag == providerComboBox.SelectedItem;
        }

        #endregion

        #region Событие кнопки "..."

        /// <summary>
        /// Событие кнопки выбора папки с экспортированными данными
        /// </summary>
        private void ExportFolderButton_Click(object sender, EventArgs e)
        {
            exportFolderBrowserDialog.SelectedPath = exportFolderTextBox.Text;
            if (exportFolderBrowserDialog.ShowDialog(this) == DialogResult.OK)
                exportFolderTextBox.Text = exportFolderBrowserDialog.SelectedPath;
        }

        #endregion

        #region Событие кнопки "Далее"

        /// <summary>
        /// Событие кнопки "Далее"
        /// </summary>
        private void NextButton_Click(object sender, EventArgs e)
        {
            var viewModel = (IDatabaseProviderViewModel)providerComboBox.SelectedItem;
            var errors = new List<string>();
            if (!Directory.Exists(exportFolderTextBox.Text))
                errors.Add("Необходимо указать существующую папку с экспортированными данными");
            if (viewModel == null)
            {
                errors.Add("Необходимо выбрать базу данных");
            }
            else
            {
                viewModel.ValidateAll();
                if (viewModel.HasErrors)
                    errors.AddRange(viewModel.GetErrors(null).Cast<object>().Select(x => x.ToString()));
            }
            if (errors.Count > 0)
            {
                MessageBox.Show(string.Join(Environment.NewLine, errors), Application.ProductName,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Program.ExportFolder = exportFolderTextBox.Text;
            Program.DatabaseProviderViewModel = viewModel;
            Program.MigrateVideoDriver = migrateVideoDriverCheckBox.Checked;
            Program.Next();
            Program.FormLocation = Location;
            Hide();
            // Set after Hide so that a FormClosing raised while leaving is not treated as the user
            // quitting.
            _isHiding = true;
        }

        #endregion

        #region Событие закрытия формы

        /// <summary>
        /// Событие закрытия формы
        /// </summary>
        private void ImportParametersForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_isHiding)
            {
                _isHiding = false;
                return;
            }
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
            var resources = new ComponentResourceManager(typeof(ImportParametersForm));
            FooterPanel = new Panel();
            NextButton = new Button();
            ExportCancelButton = new Button();
            startPagePanel = new Panel();
            exportFolderLabel = new Label();
            exportFolderTextBox = new TextBox();
            exportFolderButton = new Button();
            providerLabel = new Label();
            providerComboBox = new ComboBox();
            migrateVideoDriverCheckBox = new CheckBox();
            panel1 = new Panel();
            label4 = new Label();
            exportFolderBrowserDialog = new FolderBrowserDialog();
            FooterPanel.SuspendLayout();
            startPagePanel.SuspendLayout();
            panel1.SuspendLayout();
            SuspendLayout();
            //
            // FooterPanel
            //
            FooterPanel.Controls.Add(NextButton);
            FooterPanel.Controls.Add(ExportCancelButton);
            FooterPanel.Location = new Point(0, 309);
            FooterPanel.Name = "FooterPanel";
            FooterPanel.Size = new Size(494, 46);
            FooterPanel.TabIndex = 0;
            //
            // NextButton
            //
            NextButton.Location = new Point(326, 11);
            NextButton.Name = "NextButton";
            NextButton.Size = new Size(75, 23);
            NextButton.TabIndex = 0;
            NextButton.Text = "Далее";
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
            startPagePanel.Controls.Add(exportFolderLabel);
            startPagePanel.Controls.Add(exportFolderTextBox);
            startPagePanel.Controls.Add(exportFolderButton);
            startPagePanel.Controls.Add(providerLabel);
            startPagePanel.Controls.Add(providerComboBox);
            startPagePanel.Controls.Add(migrateVideoDriverCheckBox);
            startPagePanel.Controls.Add(panel1);
            startPagePanel.Location = new Point(0, 0);
            startPagePanel.Name = "startPagePanel";
            startPagePanel.Size = new Size(493, 312);
            startPagePanel.TabIndex = 1;
            //
            // exportFolderLabel
            //
            exportFolderLabel.Location = new Point(24, 72);
            exportFolderLabel.Name = "exportFolderLabel";
            exportFolderLabel.Size = new Size(300, 13);
            exportFolderLabel.TabIndex = 1;
            exportFolderLabel.Text = "Папка с экспортированными данными:";
            //
            // exportFolderTextBox
            //
            exportFolderTextBox.Location = new Point(24, 89);
            exportFolderTextBox.Name = "exportFolderTextBox";
            exportFolderTextBox.Size = new Size(406, 20);
            exportFolderTextBox.TabIndex = 2;
            //
            // exportFolderButton
            //
            exportFolderButton.Location = new Point(436, 88);
            exportFolderButton.Name = "exportFolderButton";
            exportFolderButton.Size = new Size(34, 22);
            exportFolderButton.TabIndex = 3;
            exportFolderButton.Text = "...";
            exportFolderButton.UseVisualStyleBackColor = true;
            exportFolderButton.Click += ExportFolderButton_Click;
            //
            // providerLabel
            //
            providerLabel.Location = new Point(24, 121);
            providerLabel.Name = "providerLabel";
            providerLabel.Size = new Size(150, 13);
            providerLabel.TabIndex = 4;
            providerLabel.Text = "Тип базы данных:";
            //
            // providerComboBox
            //
            providerComboBox.DisplayMember = "Name";
            providerComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            providerComboBox.Location = new Point(180, 118);
            providerComboBox.Name = "providerComboBox";
            providerComboBox.Size = new Size(290, 21);
            providerComboBox.TabIndex = 5;
            providerComboBox.SelectedIndexChanged += ProviderComboBox_SelectedIndexChanged;
            //
            // migrateVideoDriverCheckBox
            //
            migrateVideoDriverCheckBox.Location = new Point(24, 280);
            migrateVideoDriverCheckBox.Name = "migrateVideoDriverCheckBox";
            migrateVideoDriverCheckBox.Size = new Size(446, 24);
            migrateVideoDriverCheckBox.TabIndex = 7;
            migrateVideoDriverCheckBox.Text = "Перенести настройки видеодрайвера";
            migrateVideoDriverCheckBox.UseVisualStyleBackColor = true;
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
            label4.Size = new Size(170, 20);
            label4.TabIndex = 0;
            label4.Text = "Параметры импорта";
            //
            // ImportParametersForm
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
            Name = "ImportParametersForm";
            Text = "Утилита импорта данных в АПК \"Бастион-2\"";
            FormClosing += ImportParametersForm_FormClosing;
            Shown += ImportParametersForm_Shown;
            FooterPanel.ResumeLayout(false);
            startPagePanel.ResumeLayout(false);
            startPagePanel.PerformLayout();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
