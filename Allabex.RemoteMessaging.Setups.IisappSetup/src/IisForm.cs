/*
 * Shows an installer page that reads IIS publishing settings from an IisConfig, lets the user edit
 * or skip them, and on Next either stores them or leaves the config alone. The two-argument
 * constructor stores the config, then OnFormLoad runs ProcessViewState(Init) to fill the combos,
 * preselect values and flag a missing folder or an existing application. The skip checkbox
 * switches between the SkipStep and DontSkipStep states, which only enable or disable inputs. Next
 * runs ValidateControls, which checks the fields against the file system and IIS.Curent and may
 * ask about reusing a pool, before the values are copied into the config.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Allabex.RemoteMessaging.Setup;
using Allabex.RemoteMessaging.Setup.Properties;
using Allabex.RemoteMessaging.Setups.IisappSetup.Adsi;

namespace Allabex.RemoteMessaging.Setups.IisappSetup {

    /// <summary>
    /// Installer step that collects IIS publishing settings and writes them into the IisConfig
    /// passed in; it only writes them when Next passes validation.
    /// </summary>
    public class IisForm : FormBase {

        /// <summary>
        /// Init fills the controls from IisConfig; the other two states only toggle whether the
        /// input controls are enabled.
        /// </summary>
        enum ViewState {

            Init, SkipStep, DontSkipStep
        }

        /// <summary>
        /// Supplies the initial field values, the IIS version that decides whether the pool combo
        /// is enabled, and the comment-to-site-ID lookup, and receives the edited values on Next.
        /// </summary>
        IisConfig iisConfig;

        private Button btnCancel;
        private Label label6;
        private Button btnNext;
        private Label label1;
        private Label label2;
        private TextBox txtAppPath;
        /// <summary>
        /// Shows per-control error marks; Init and ValidateControls set them, while the folder
        /// dialog and the skip checkbox clear them.
        /// </summary>
        private ErrorProvider errorProvider;
        private Label label7;
        private Label label4;
        private TextBox txtVirtPath;
        private ToolTip toolTip;
        /// <summary>
        /// Left editable, unlike the site and scheme combos, so a pool name that is not in the list
        /// can be typed.
        /// </summary>
        private ComboBox cmbAppPool;
        /// <summary>
        /// A DropDownList, so its Text is either one of the site comments added by Init or empty
        /// when no site was added.
        /// </summary>
        private ComboBox cmbWebsite;
        private TextBox txtIisVersion;
        private Label label8;
        /// <summary>
        /// Limited to 80..65535 in InitializeComponent, so the int cast on Next is exact and never
        /// overflows.
        /// </summary>
        private NumericUpDown txtHttpPort;
        private Label label11;
        private ComboBox cmbHttpScheme;
        private Label label9;
        private Panel panel1;
        private Label label12;
        private Label label3;
        private PictureBox pictureBox1;
        private Label label13;
        private CheckBox chbSkipStep;
        private Button btnDialogOpen;
        private TextBox txtDefaultPage;
        private Label label5;
        private IContainer components = null;

        /// <summary>
        /// Leaves iisConfig unset; only the two-argument constructor gives the form a config to
        /// read.
        /// </summary>
        public IisForm() {
            
            InitializeComponent();

            this.pictureBox1.Image = Resources.Setup48x48Image;
        }

        /// <summary>
        /// The config must be set before the form loads, because OnFormLoad reads it at once
        /// through ProcessViewState.
        /// </summary>
        public IisForm(ViewConfig viewConfig, IisConfig iisConfig)
            : this() {

            this.InitializeView(viewConfig);
            this.iisConfig = iisConfig;
        }

        protected override void OnFormLoad() {

            // Init appends combo items without clearing them first, so it must run only once per
            // form instance.
            this.ProcessViewState(ViewState.Init);
        }

        private void btnCancel_Click(object sender, EventArgs e) {

            this.CloseForm(DialogResult.Cancel, true);
        }

        private void btnNext_Click(object sender, EventArgs e) {

            // Skipping closes with Yes rather than OK, so the caller does not create the
            // application and pool; iisConfig is left as it came in.
            if(this.chbSkipStep.Checked) {

                this.CloseForm(DialogResult.Yes, false);
            }
            else {

                // On failure the form stays open with the error marks set by ValidateControls, and
                // iisConfig is not touched.
                if(this.ValidateControls()) {

                    // Every field is written together after validation passes, so the config never
                    // holds a partly edited set of values.
                    this.iisConfig.ApplicationPath = this.txtAppPath.Text;
                    // The combo shows site comments, so the comment is mapped back to a site ID
                    // before it is stored.
                    this.iisConfig.Website = this.iisConfig.GetSiteID(this.cmbWebsite.Text);
                    this.iisConfig.VirtualPath = this.txtVirtPath.Text;
                    // When the pool combo is disabled the user cannot change it, so this stores
                    // the pool text that Init put there.
                    this.iisConfig.AppPool = this.cmbAppPool.Text;
                    this.iisConfig.HttpScheme = this.cmbHttpScheme.Text;
                    this.iisConfig.HttpPort = (int)this.txtHttpPort.Value;
                    this.iisConfig.DefaultPage = this.txtDefaultPage.Text;

                    this.CloseForm(DialogResult.OK, false);
                }
            }
        }

        /// <summary>
        /// Index 0 is "http" and 1 is "https", matching the order the items are added in
        /// InitializeComponent; picking a scheme overwrites any port typed earlier.
        /// </summary>
        private void cmbHttpScheme_SelectedIndexChanged(object sender, EventArgs e) {

            // For example, choosing "https" sets 443 and switching back to "http" sets 80, within
            // the control's 80..65535 range.
            if(this.cmbHttpScheme.SelectedIndex == 0) this.txtHttpPort.Value = 80;
            else if(this.cmbHttpScheme.SelectedIndex == 1) this.txtHttpPort.Value = 443;
        }

        private void btnDialogOpen_Click(object sender, EventArgs e) {

            using(var dialog = new FolderBrowserDialog()) {

                dialog.Description = "Выберите физический каталог веб приложения:";
                dialog.RootFolder = Environment.SpecialFolder.MyComputer;
                // Opens the browser at the folder currently typed, so reopening the dialog starts
                // where the user left off.
                dialog.SelectedPath = this.txtAppPath.Text;

                if(dialog.ShowDialog() == DialogResult.OK) {

                    // Clears a stale "path does not exist" mark that Init may have set.
                    this.errorProvider.SetError(this.txtAppPath, "");
                    this.txtAppPath.Text = dialog.SelectedPath;
                }
            }
        }

        private void chbSkipStep_CheckedChanged(object sender, EventArgs e) {

            // Old error marks are cleared whenever skipping is toggled, so hidden or disabled
            // fields keep no marks.
            this.errorProvider.Clear();

            if(this.chbSkipStep.Checked) this.ProcessViewState(ViewState.SkipStep);
            else this.ProcessViewState(ViewState.DontSkipStep);
        }

        private void ProcessViewState(ViewState viewState) {

            switch(viewState) {

                case ViewState.Init:
                    {
                        // Pool selection is only offered when the IIS version is at least IIS.v60;
                        // ValidateControls skips the pool check while the combo is disabled.
                        this.cmbAppPool.Enabled = this.iisConfig.IISVersion >= IIS.v60;
                        this.txtIisVersion.Text = this.iisConfig.IISVersion.ToString(2);
                        this.txtAppPath.Text = this.iisConfig.ApplicationPath;

                        // Missing paths are only flagged here, not rejected; rejection happens in
                        // ValidateControls.
                        if(!System.IO.Directory.Exists(this.txtAppPath.Text))
                            this.errorProvider.SetError(this.txtAppPath, string.Format("Путь \"{0}\" не существует.", this.txtAppPath.Text));

                        this.txtDefaultPage.Text = this.iisConfig.DefaultPage;

                        // With no sites the combo stays empty, and validation later reports that a
                        // site must be chosen.
                        if(this.iisConfig.Websites.Count > 0) {

                            this.iisConfig.Websites.ForEach(site => this.cmbWebsite.Items.Add(site.Comment));
                            // Selecting the first site here gives the existing-application check
                            // further down a valid index.
                            this.cmbWebsite.SelectedIndex = 0;
                        }

                        this.txtVirtPath.Text = this.iisConfig.VirtualPath;

                        // Pools are listed even when the combo is disabled, so the configured name
                        // can still be shown as a selection.
                        this.iisConfig.AppPools.ForEach(pool => this.cmbAppPool.Items.Add(pool.Name));

                        // A configured pool name that is not among the existing pools is still
                        // shown as typed text, so a new pool can be named.
                        this.cmbAppPool.SelectedIndex = this.cmbAppPool.Items.IndexOf(this.iisConfig.AppPool);
                        // IndexOf returns -1 for a name not in the list, e.g. "NewPool", which
                        // clears the selection; the name is then placed as plain text.
                        if(this.cmbAppPool.SelectedIndex == -1) this.cmbAppPool.Text = this.iisConfig.AppPool;

                        // Setting index 0 fires SelectedIndexChanged, which resets the port to 80.
                        this.cmbHttpScheme.SelectedIndex = 0;

                        if(this.iisConfig.Websites.Count > 0) {

                            // Website comments were added in the same order as Websites, so the
                            // combo index also indexes this list.
                            var site = this.iisConfig.Websites[this.cmbWebsite.SelectedIndex];

                            // Uses the configured virtual path against the first site; this only
                            // marks the field, and ValidateControls repeats the check with the
                            // values on screen.
                            if(IIS.Curent.AppExists(site.SiteID, this.iisConfig.VirtualPath))
                                this.errorProvider.SetError(this.txtVirtPath, string.Format("Приложение \"{0}\" уже существует", this.iisConfig.VirtualPath));
                        }

                    }
                    break;

                case ViewState.SkipStep:
                    {
                        // The IIS version box is already read-only, so it is not part of this
                        // list.
                        this.txtAppPath.Enabled = false;
                        this.btnDialogOpen.Enabled = false;
                        this.cmbWebsite.Enabled = false;
                        this.cmbHttpScheme.Enabled = false;
                        this.txtHttpPort.Enabled = false;
                        this.txtVirtPath.Enabled = false;
                        this.cmbAppPool.Enabled = false;
                        this.txtDefaultPage.Enabled = false;
                    }
                    break;

                case ViewState.DontSkipStep:
                    {
                        this.txtAppPath.Enabled = true;
                        this.btnDialogOpen.Enabled = true;
                        this.cmbWebsite.Enabled = true;
                        this.cmbHttpScheme.Enabled = true;
                        this.txtHttpPort.Enabled = true;
                        this.txtVirtPath.Enabled = true;
                        // The pool combo is enabled again only where Init enabled it, from IIS.v60 on.
                        this.cmbAppPool.Enabled = this.iisConfig.IISVersion >= IIS.v60;
                        this.txtDefaultPage.Enabled = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Checks every field and marks each failing one; it returns true only when nothing failed
        /// and the user did not decline an existing pool.
        /// </summary>
        private bool ValidateControls() {

            // Starting from no marks means only the failures found in this pass are shown,
            // including clearing the marks Init set.
            this.errorProvider.Clear();

            bool hasError = false;

            // Stays null when no site is chosen, which skips the existing-application check
            // because there is no site to check against.
            string siteID = null;

            if(string.IsNullOrWhiteSpace(this.txtAppPath.Text)) {

                hasError = true;

                errorProvider.SetError(this.txtAppPath, "Выберите каталог установки");
            }
            // Also runs for an empty path, so that mark replaces the "choose a folder" message on
            // the same control.
            if(!System.IO.Directory.Exists(this.txtAppPath.Text)) {
                hasError = true;

                errorProvider.SetError(this.txtAppPath, string.Format("Путь \"{0}\" не существует.", this.txtAppPath.Text));
            }

            // With a DropDownList this is empty only when Init found no sites to add.
            if(string.IsNullOrWhiteSpace(this.cmbWebsite.Text)) {

                hasError = true;

                errorProvider.SetError(this.cmbWebsite, "Выберите Веб-сайт");
            }
            else {

                siteID = this.iisConfig.GetSiteID(this.cmbWebsite.Text);
            }

            if(string.IsNullOrWhiteSpace(this.txtVirtPath.Text)) {

                hasError = true;

                errorProvider.SetError(this.txtVirtPath, "Введите имя приложения");
            }
            else if(siteID != null) {

                // Checks the virtual path the user typed against the chosen site, not the value
                // that came from the config.
                if(IIS.Curent.AppExists(siteID, this.txtVirtPath.Text)) {

                    hasError = true;

                    errorProvider.SetError(this.txtVirtPath, string.Format("Приложение \"{0}\" уже существует", this.txtVirtPath.Text));
                }
            }

            // A disabled pool combo is not checked, so installs below IIS.v60 pass with whatever
            // pool text Init filled in.
            if(this.cmbAppPool.Enabled) {

                if(string.IsNullOrWhiteSpace(this.cmbAppPool.Text)) {

                    hasError = true;

                    errorProvider.SetError(this.cmbAppPool, "Введите имя пула приложений");
                }
                else if(!hasError) {

                    // The reuse question is asked only after every other check passed, so the user
                    // is not prompted while the form would stay open anyway.
                    if(IIS.Curent.AppPoolExists(this.cmbAppPool.Text)) {

                        string msg = string.Format("Пул приложений \"{0}\" уже существует.", this.cmbAppPool.Text) + Environment.NewLine +
                                     "Вы уверены, что хотите использовать выбранный пул?";

                        // Modal; answering Yes lets validation succeed with the existing pool
                        // name.
                        var dialogResult = MessageBox.Show(msg, "Внимание!", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                        // Declining counts as a validation failure and keeps the form open with no
                        // error mark.
                        if(dialogResult == DialogResult.No) hasError = true;
                    }
                }
            }

            // For example, an empty virtual path alone sets hasError, so this returns false and
            // Next leaves the form open.
            return !hasError;
        }

        /// <summary>
        /// components owns the error provider and tooltip created in InitializeComponent, so
        /// disposing it releases both.
        /// </summary>
        protected override void Dispose(bool disposing) {

            if(disposing && (this.components != null)) {

                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates, lays out and wires every control; the event handlers attached here are the only
        /// entry points for the buttons, the scheme combo and the skip checkbox.
        /// </summary>
        private void InitializeComponent() {

            this.components = new Container();
            this.btnCancel = new Button();
            this.label6 = new Label();
            this.btnNext = new Button();
            this.label1 = new Label();
            this.label2 = new Label();
            this.txtAppPath = new TextBox();
            this.errorProvider = new ErrorProvider(this.components);
            this.txtVirtPath = new TextBox();
            this.label4 = new Label();
            this.label7 = new Label();
            this.label8 = new Label();
            this.txtIisVersion = new TextBox();
            this.cmbWebsite = new ComboBox();
            this.cmbAppPool = new ComboBox();
            this.toolTip = new ToolTip(this.components);
            this.label9 = new Label();
            this.cmbHttpScheme = new ComboBox();
            this.label11 = new Label();
            this.txtHttpPort = new NumericUpDown();
            this.panel1 = new Panel();
            this.label12 = new Label();
            this.label3 = new Label();
            this.pictureBox1 = new PictureBox();
            this.label13 = new Label();
            this.chbSkipStep = new CheckBox();
            this.btnDialogOpen = new Button();
            this.label5 = new Label();
            this.txtDefaultPage = new TextBox();
            ((ISupportInitialize)(this.errorProvider)).BeginInit();
            ((ISupportInitialize)(this.txtHttpPort)).BeginInit();
            this.panel1.SuspendLayout();
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnCancel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.btnCancel.Location = new Point(303, 346);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(88, 24);
            this.btnCancel.TabIndex = 10;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // label6
            // 
            this.label6.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.label6.BorderStyle = BorderStyle.Fixed3D;
            this.label6.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.label6.Location = new Point(0, 333);
            this.label6.Margin = new Padding(2, 0, 2, 0);
            this.label6.Name = "label6";
            this.label6.Size = new Size(497, 2);
            this.label6.TabIndex = 31;
            // 
            // btnNext
            // 
            this.btnNext.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnNext.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.btnNext.Location = new Point(397, 346);
            this.btnNext.Margin = new Padding(2);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new Size(88, 24);
            this.btnNext.TabIndex = 11;
            this.btnNext.Text = "Далее >";
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Click += new EventHandler(this.btnNext_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 146);
            this.label1.Name = "label1";
            this.label1.Size = new Size(106, 13);
            this.label1.TabIndex = 34;
            this.label1.Text = "Каталог установки:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(12, 183);
            this.label2.Name = "label2";
            this.label2.Size = new Size(55, 13);
            this.label2.TabIndex = 35;
            this.label2.Text = "Веб-сайт:";
            // 
            // txtAppPath
            // 
            this.txtAppPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtAppPath.Location = new Point(151, 143);
            this.txtAppPath.Name = "txtAppPath";
            this.txtAppPath.Size = new Size(277, 20);
            this.txtAppPath.TabIndex = 1;
            this.txtAppPath.TabStop = false;
            // 
            // errorProvider
            // 
            this.errorProvider.ContainerControl = this;
            // 
            // txtVirtPath
            // 
            this.txtVirtPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtVirtPath.Location = new Point(151, 245);
            this.txtVirtPath.Name = "txtVirtPath";
            this.txtVirtPath.Size = new Size(307, 20);
            this.txtVirtPath.TabIndex = 6;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(12, 248);
            this.label4.Name = "label4";
            this.label4.Size = new Size(120, 13);
            this.label4.TabIndex = 37;
            this.label4.Text = "Виртуальный каталог:";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new Point(12, 274);
            this.label7.Name = "label7";
            this.label7.Size = new Size(94, 13);
            this.label7.TabIndex = 38;
            this.label7.Text = "Пул приложений:";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new Point(12, 120);
            this.label8.Name = "label8";
            this.label8.Size = new Size(63, 13);
            this.label8.TabIndex = 40;
            this.label8.Text = "Версия IIS:";
            // 
            // txtIisVersion
            // 
            this.txtIisVersion.Location = new Point(151, 117);
            this.txtIisVersion.Name = "txtIisVersion";
            this.txtIisVersion.ReadOnly = true;
            this.txtIisVersion.Size = new Size(100, 20);
            this.txtIisVersion.TabIndex = 0;
            this.txtIisVersion.TabStop = false;
            // 
            // cmbWebsite
            // 
            this.cmbWebsite.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.cmbWebsite.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbWebsite.FormattingEnabled = true;
            this.cmbWebsite.Location = new Point(151, 180);
            this.cmbWebsite.Name = "cmbWebsite";
            this.cmbWebsite.Size = new Size(307, 21);
            this.cmbWebsite.TabIndex = 3;
            // 
            // cmbAppPool
            // 
            this.cmbAppPool.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.cmbAppPool.FormattingEnabled = true;
            this.cmbAppPool.Location = new Point(151, 271);
            this.cmbAppPool.Name = "cmbAppPool";
            this.cmbAppPool.Size = new Size(307, 21);
            this.cmbAppPool.TabIndex = 7;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new Point(12, 209);
            this.label9.Name = "label9";
            this.label9.Size = new Size(59, 13);
            this.label9.TabIndex = 41;
            this.label9.Text = "Протокол:";
            // 
            // cmbHttpScheme
            // 
            this.cmbHttpScheme.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbHttpScheme.FormattingEnabled = true;
            this.cmbHttpScheme.Items.AddRange(new object[] { "http", "https" });
            this.cmbHttpScheme.Location = new Point(151, 206);
            this.cmbHttpScheme.Name = "cmbHttpScheme";
            this.cmbHttpScheme.Size = new Size(121, 21);
            this.cmbHttpScheme.TabIndex = 4;
            this.cmbHttpScheme.SelectedIndexChanged += new EventHandler(this.cmbHttpScheme_SelectedIndexChanged);
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new Point(317, 209);
            this.label11.Name = "label11";
            this.label11.Size = new Size(35, 13);
            this.label11.TabIndex = 43;
            this.label11.Text = "Порт:";
            // 
            // txtHttpPort
            // 
            this.txtHttpPort.Location = new Point(358, 207);
            this.txtHttpPort.Maximum = 65535;
            this.txtHttpPort.Minimum = 80;
            this.txtHttpPort.Name = "txtHttpPort";
            this.txtHttpPort.Size = new Size(100, 20);
            this.txtHttpPort.TabIndex = 5;
            this.txtHttpPort.Value = 80;
            // 
            // panel1
            // 
            this.panel1.BackColor = SystemColors.Window;
            this.panel1.Controls.Add(this.label12);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.pictureBox1);
            this.panel1.Dock = DockStyle.Top;
            this.panel1.Location = new Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(497, 71);
            this.panel1.TabIndex = 44;
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Font = new Font("MS Reference Sans Serif", 11.25F, FontStyle.Bold);
            this.label12.Location = new Point(12, 12);
            this.label12.Name = "label12";
            this.label12.Size = new Size(238, 19);
            this.label12.TabIndex = 31;
            this.label12.Text = "Создание веб приложения";
            // 
            // label3
            // 
            this.label3.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.label3.Location = new Point(12, 34);
            this.label3.Name = "label3";
            this.label3.Size = new Size(425, 30);
            this.label3.TabIndex = 26;
            this.label3.Text = "Задайте параметры виртуального каталога веб приложения на сервере IIS.";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.pictureBox1.Location = new Point(443, 11);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(48, 48);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Font = new Font("MS Reference Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
            this.label13.Location = new Point(11, 86);
            this.label13.Name = "label13";
            this.label13.Size = new Size(267, 16);
            this.label13.TabIndex = 45;
            this.label13.Text = "Параметры ASP.NET приложения:";
            // 
            // chbSkipStep
            // 
            this.chbSkipStep.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.chbSkipStep.AutoSize = true;
            this.chbSkipStep.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.chbSkipStep.Location = new Point(12, 351);
            this.chbSkipStep.Margin = new Padding(2);
            this.chbSkipStep.Name = "chbSkipStep";
            this.chbSkipStep.Size = new Size(148, 17);
            this.chbSkipStep.TabIndex = 9;
            this.chbSkipStep.Text = "Пропустить данный шаг";
            this.chbSkipStep.UseVisualStyleBackColor = true;
            this.chbSkipStep.CheckedChanged += new EventHandler(this.chbSkipStep_CheckedChanged);
            // 
            // btnDialogOpen
            // 
            this.btnDialogOpen.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnDialogOpen.Location = new Point(434, 141);
            this.btnDialogOpen.Name = "btnDialogOpen";
            this.btnDialogOpen.Size = new Size(24, 22);
            this.btnDialogOpen.TabIndex = 2;
            this.btnDialogOpen.Text = "...";
            this.btnDialogOpen.UseVisualStyleBackColor = true;
            this.btnDialogOpen.Click += new EventHandler(this.btnDialogOpen_Click);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new Point(13, 301);
            this.label5.Name = "label5";
            this.label5.Size = new Size(132, 13);
            this.label5.TabIndex = 46;
            this.label5.Text = "Страница по умолчанию:";
            // 
            // txtDefaultPage
            // 
            this.txtDefaultPage.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtDefaultPage.Location = new Point(151, 298);
            this.txtDefaultPage.Name = "txtDefaultPage";
            this.txtDefaultPage.Size = new Size(307, 20);
            this.txtDefaultPage.TabIndex = 8;
            // 
            // IisForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(497, 382);
            this.Controls.Add(this.txtDefaultPage);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.btnDialogOpen);
            this.Controls.Add(this.chbSkipStep);
            this.Controls.Add(this.label13);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.txtHttpPort);
            this.Controls.Add(this.label11);
            this.Controls.Add(this.cmbHttpScheme);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.cmbAppPool);
            this.Controls.Add(this.cmbWebsite);
            this.Controls.Add(this.txtIisVersion);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.txtVirtPath);
            this.Controls.Add(this.txtAppPath);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.btnNext);
            this.Name = "IisForm";
            ((ISupportInitialize)(this.errorProvider)).EndInit();
            ((ISupportInitialize)(this.txtHttpPort)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
