using System;
using System.Drawing;
using System.Windows.Forms;

namespace GameLauncher.Forms
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        private Label _lblConfigSource;
        private Label _lblGameRoot;
        private Label _lblServerCaption;
        private ComboBox _cmbServer;
        private Label _lblServerStatus;
        private Label _lblVersion;
        private Label _lblProgressDetail;
        private ProgressBar _progressBar;
        private Button _btnStart;
        private Button _btnCheckVersion;
        private Button _btnUpdateNow;
        private Button _btnReloadConfig;
        private Button _btnClearCache;
        private Button _btnChangeGameRoot;
        private Button _btnCharge;
        private Button _btnOpenWebView;
        private Button _btnInstallToQqHall;
        private GroupBox _grpPhoneAuth;
        private Label _lblPhoneCaption;
        private TextBox _txtPhoneNumber;
        private Label _lblSmsCodeCaption;
        private TextBox _txtSmsCode;
        private Button _btnSendSmsCode;
        private Button _btnPhoneAuth;
        private Label _lblPhoneAuthHint;
        private GroupBox _grpMelleVexAccount;
        private Label _lblMelleVexOpenIdCaption;
        private ComboBox _cmbMelleVexOpenId;
        private Button _btnSwitchMelleVexOpenId;
        private Button _btnRefreshMelleVexOpenIds;
        private Label _lblMelleVexRoleInfo;
        private Label _lblMelleVexLoginInfo;
        private ListBox _lstMelleVexServerRoles;
        private Label _lblStatus;
        private GroupBox _grpNews;
        private ListView _lvNews;
        private ColumnHeader _colNewsTitle;
        private ColumnHeader _colNewsType;
        private ColumnHeader _colNewsDate;
        private GroupBox _grpLog;
        private TextBox _txtLog;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this._lblConfigSource = new System.Windows.Forms.Label();
            this._lblGameRoot = new System.Windows.Forms.Label();
            this._lblServerCaption = new System.Windows.Forms.Label();
            this._cmbServer = new System.Windows.Forms.ComboBox();
            this._lblServerStatus = new System.Windows.Forms.Label();
            this._lblVersion = new System.Windows.Forms.Label();
            this._lblProgressDetail = new System.Windows.Forms.Label();
            this._progressBar = new System.Windows.Forms.ProgressBar();
            this._btnStart = new System.Windows.Forms.Button();
            this._btnCheckVersion = new System.Windows.Forms.Button();
            this._btnUpdateNow = new System.Windows.Forms.Button();
            this._btnReloadConfig = new System.Windows.Forms.Button();
            this._btnClearCache = new System.Windows.Forms.Button();
            this._btnChangeGameRoot = new System.Windows.Forms.Button();
            this._btnCharge = new System.Windows.Forms.Button();
            this._btnOpenWebView = new System.Windows.Forms.Button();
            this._btnInstallToQqHall = new System.Windows.Forms.Button();
            this._grpPhoneAuth = new System.Windows.Forms.GroupBox();
            this._lblPhoneAuthHint = new System.Windows.Forms.Label();
            this._btnPhoneAuth = new System.Windows.Forms.Button();
            this._btnSendSmsCode = new System.Windows.Forms.Button();
            this._txtSmsCode = new System.Windows.Forms.TextBox();
            this._lblSmsCodeCaption = new System.Windows.Forms.Label();
            this._txtPhoneNumber = new System.Windows.Forms.TextBox();
            this._lblPhoneCaption = new System.Windows.Forms.Label();
            this._grpMelleVexAccount = new System.Windows.Forms.GroupBox();
            this._lblMelleVexLoginInfo = new System.Windows.Forms.Label();
            this._lstMelleVexServerRoles = new System.Windows.Forms.ListBox();
            this._lblMelleVexRoleInfo = new System.Windows.Forms.Label();
            this._btnRefreshMelleVexOpenIds = new System.Windows.Forms.Button();
            this._btnSwitchMelleVexOpenId = new System.Windows.Forms.Button();
            this._cmbMelleVexOpenId = new System.Windows.Forms.ComboBox();
            this._lblMelleVexOpenIdCaption = new System.Windows.Forms.Label();
            this._lblStatus = new System.Windows.Forms.Label();
            this._grpNews = new System.Windows.Forms.GroupBox();
            this._lvNews = new System.Windows.Forms.ListView();
            this._colNewsTitle = new System.Windows.Forms.ColumnHeader();
            this._colNewsType = new System.Windows.Forms.ColumnHeader();
            this._colNewsDate = new System.Windows.Forms.ColumnHeader();
            this._grpLog = new System.Windows.Forms.GroupBox();
            this._txtLog = new System.Windows.Forms.TextBox();
            this._grpPhoneAuth.SuspendLayout();
            this._grpMelleVexAccount.SuspendLayout();
            this._grpNews.SuspendLayout();
            this._grpLog.SuspendLayout();
            this.SuspendLayout();
            // 
            // _lblConfigSource
            // 
            this._lblConfigSource.Location = new System.Drawing.Point(14, 15);
            this._lblConfigSource.Name = "_lblConfigSource";
            this._lblConfigSource.Size = new System.Drawing.Size(983, 25);
            this._lblConfigSource.TabIndex = 0;
            this._lblConfigSource.Text = "配置来源: (未加载)";
            // 
            // _lblGameRoot
            // 
            this._lblGameRoot.Location = new System.Drawing.Point(14, 40);
            this._lblGameRoot.Name = "_lblGameRoot";
            this._lblGameRoot.Size = new System.Drawing.Size(983, 25);
            this._lblGameRoot.TabIndex = 1;
            this._lblGameRoot.Text = "游戏目录: (未设置)";
            // 
            // _lblServerCaption
            // 
            this._lblServerCaption.Location = new System.Drawing.Point(14, 70);
            this._lblServerCaption.Name = "_lblServerCaption";
            this._lblServerCaption.Size = new System.Drawing.Size(80, 25);
            this._lblServerCaption.TabIndex = 2;
            this._lblServerCaption.Text = "当前服务器:";
            // 
            // _cmbServer
            // 
            this._cmbServer.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cmbServer.FormattingEnabled = true;
            this._cmbServer.Location = new System.Drawing.Point(101, 68);
            this._cmbServer.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._cmbServer.Name = "_cmbServer";
            this._cmbServer.Size = new System.Drawing.Size(297, 23);
            this._cmbServer.TabIndex = 3;
            this._cmbServer.SelectedIndexChanged += new System.EventHandler(this.CmbServerOnSelectedIndexChanged);
            // 
            // _lblServerStatus
            // 
            this._lblServerStatus.Location = new System.Drawing.Point(411, 70);
            this._lblServerStatus.Name = "_lblServerStatus";
            this._lblServerStatus.Size = new System.Drawing.Size(137, 25);
            this._lblServerStatus.TabIndex = 4;
            this._lblServerStatus.Text = "状态: 未知";
            // 
            // _lblVersion
            // 
            this._lblVersion.Location = new System.Drawing.Point(14, 102);
            this._lblVersion.Name = "_lblVersion";
            this._lblVersion.Size = new System.Drawing.Size(571, 25);
            this._lblVersion.TabIndex = 5;
            this._lblVersion.Text = "当前版本: 0 / 最新版本: 0";
            // 
            // _lblProgressDetail
            // 
            this._lblProgressDetail.Location = new System.Drawing.Point(594, 70);
            this._lblProgressDetail.Name = "_lblProgressDetail";
            this._lblProgressDetail.Size = new System.Drawing.Size(411, 25);
            this._lblProgressDetail.TabIndex = 6;
            this._lblProgressDetail.Text = "更新进度: 0%";
            // 
            // _progressBar
            // 
            this._progressBar.Location = new System.Drawing.Point(594, 102);
            this._progressBar.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._progressBar.Name = "_progressBar";
            this._progressBar.Size = new System.Drawing.Size(411, 25);
            this._progressBar.TabIndex = 7;
            // 
            // _btnStart
            // 
            this._btnStart.Location = new System.Drawing.Point(14, 138);
            this._btnStart.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._btnStart.Name = "_btnStart";
            this._btnStart.Size = new System.Drawing.Size(137, 38);
            this._btnStart.TabIndex = 8;
            this._btnStart.Text = "开始游戏";
            this._btnStart.UseVisualStyleBackColor = true;
            this._btnStart.Click += new System.EventHandler(this.BtnStartOnClick);
            // 
            // _btnCheckVersion
            // 
            this._btnCheckVersion.Location = new System.Drawing.Point(160, 138);
            this._btnCheckVersion.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._btnCheckVersion.Name = "_btnCheckVersion";
            this._btnCheckVersion.Size = new System.Drawing.Size(137, 38);
            this._btnCheckVersion.TabIndex = 9;
            this._btnCheckVersion.Text = "检查版本";
            this._btnCheckVersion.UseVisualStyleBackColor = true;
            this._btnCheckVersion.Click += new System.EventHandler(this.BtnCheckVersionOnClick);
            // 
            // _btnUpdateNow
            // 
            this._btnUpdateNow.Location = new System.Drawing.Point(306, 138);
            this._btnUpdateNow.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._btnUpdateNow.Name = "_btnUpdateNow";
            this._btnUpdateNow.Size = new System.Drawing.Size(137, 38);
            this._btnUpdateNow.TabIndex = 10;
            this._btnUpdateNow.Text = "立即更新";
            this._btnUpdateNow.UseVisualStyleBackColor = true;
            this._btnUpdateNow.Click += new System.EventHandler(this.BtnUpdateNowOnClick);
            // 
            // _btnReloadConfig
            // 
            this._btnReloadConfig.Location = new System.Drawing.Point(453, 138);
            this._btnReloadConfig.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._btnReloadConfig.Name = "_btnReloadConfig";
            this._btnReloadConfig.Size = new System.Drawing.Size(137, 38);
            this._btnReloadConfig.TabIndex = 11;
            this._btnReloadConfig.Text = "重载配置";
            this._btnReloadConfig.UseVisualStyleBackColor = true;
            this._btnReloadConfig.Click += new System.EventHandler(this.BtnReloadConfigOnClick);
            // 
            // _btnClearCache
            // 
            this._btnClearCache.Location = new System.Drawing.Point(599, 138);
            this._btnClearCache.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._btnClearCache.Name = "_btnClearCache";
            this._btnClearCache.Size = new System.Drawing.Size(137, 38);
            this._btnClearCache.TabIndex = 12;
            this._btnClearCache.Text = "清除缓存";
            this._btnClearCache.UseVisualStyleBackColor = true;
            this._btnClearCache.Click += new System.EventHandler(this.BtnClearCacheOnClick);
            // 
            // _btnChangeGameRoot
            // 
            this._btnChangeGameRoot.Location = new System.Drawing.Point(745, 138);
            this._btnChangeGameRoot.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._btnChangeGameRoot.Name = "_btnChangeGameRoot";
            this._btnChangeGameRoot.Size = new System.Drawing.Size(137, 38);
            this._btnChangeGameRoot.TabIndex = 13;
            this._btnChangeGameRoot.Text = "设置游戏目录";
            this._btnChangeGameRoot.UseVisualStyleBackColor = true;
            this._btnChangeGameRoot.Click += new System.EventHandler(this.BtnChangeGameRootOnClick);
            //
            // _btnCharge
            //
            this._btnCharge.Location = new System.Drawing.Point(891, 138);
            this._btnCharge.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._btnCharge.Name = "_btnCharge";
            this._btnCharge.Size = new System.Drawing.Size(137, 38);
            this._btnCharge.TabIndex = 14;
            this._btnCharge.Text = "充值下单";
            this._btnCharge.UseVisualStyleBackColor = true;
            this._btnCharge.Click += new System.EventHandler(this.BtnChargeOnClick);
            //
            // _btnOpenWebView
            //
            this._btnOpenWebView.Location = new System.Drawing.Point(1038, 138);
            this._btnOpenWebView.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._btnOpenWebView.Name = "_btnOpenWebView";
            this._btnOpenWebView.Size = new System.Drawing.Size(137, 38);
            this._btnOpenWebView.TabIndex = 15;
            this._btnOpenWebView.Text = "打开 WebView";
            this._btnOpenWebView.UseVisualStyleBackColor = true;
            this._btnOpenWebView.Click += new System.EventHandler(this.BtnOpenWebViewOnClick);
            //
            // _btnInstallToQqHall
            //
            this._btnInstallToQqHall.Location = new System.Drawing.Point(1184, 138);
            this._btnInstallToQqHall.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._btnInstallToQqHall.Name = "_btnInstallToQqHall";
            this._btnInstallToQqHall.Size = new System.Drawing.Size(160, 38);
            this._btnInstallToQqHall.TabIndex = 16;
            this._btnInstallToQqHall.Text = "安装到QQ大厅";
            this._btnInstallToQqHall.UseVisualStyleBackColor = true;
            this._btnInstallToQqHall.Click += new System.EventHandler(this.BtnInstallToQqHallOnClick);
            // 
            // _grpPhoneAuth
            // 
            this._grpPhoneAuth.Controls.Add(this._lblPhoneAuthHint);
            this._grpPhoneAuth.Controls.Add(this._btnPhoneAuth);
            this._grpPhoneAuth.Controls.Add(this._btnSendSmsCode);
            this._grpPhoneAuth.Controls.Add(this._txtSmsCode);
            this._grpPhoneAuth.Controls.Add(this._lblSmsCodeCaption);
            this._grpPhoneAuth.Controls.Add(this._txtPhoneNumber);
            this._grpPhoneAuth.Controls.Add(this._lblPhoneCaption);
            this._grpPhoneAuth.Location = new System.Drawing.Point(1029, 218);
            this._grpPhoneAuth.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._grpPhoneAuth.Name = "_grpPhoneAuth";
            this._grpPhoneAuth.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._grpPhoneAuth.Size = new System.Drawing.Size(594, 225);
            this._grpPhoneAuth.TabIndex = 14;
            this._grpPhoneAuth.TabStop = false;
            this._grpPhoneAuth.Text = "手机登录 / 注册";
            // 
            // _lblPhoneAuthHint
            // 
            this._lblPhoneAuthHint.Location = new System.Drawing.Point(23, 189);
            this._lblPhoneAuthHint.Name = "_lblPhoneAuthHint";
            this._lblPhoneAuthHint.Size = new System.Drawing.Size(549, 25);
            this._lblPhoneAuthHint.TabIndex = 6;
            this._lblPhoneAuthHint.Text = "请输入手机号并获取短信验证码";
            // 
            // _btnPhoneAuth
            // 
            this._btnPhoneAuth.Location = new System.Drawing.Point(112, 144);
            this._btnPhoneAuth.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._btnPhoneAuth.Name = "_btnPhoneAuth";
            this._btnPhoneAuth.Size = new System.Drawing.Size(295, 38);
            this._btnPhoneAuth.TabIndex = 5;
            this._btnPhoneAuth.Text = "登录 / 注册";
            this._btnPhoneAuth.UseVisualStyleBackColor = true;
            this._btnPhoneAuth.Click += new System.EventHandler(this.BtnPhoneAuthOnClick);
            // 
            // _btnSendSmsCode
            // 
            this._btnSendSmsCode.Location = new System.Drawing.Point(286, 90);
            this._btnSendSmsCode.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._btnSendSmsCode.Name = "_btnSendSmsCode";
            this._btnSendSmsCode.Size = new System.Drawing.Size(121, 32);
            this._btnSendSmsCode.TabIndex = 4;
            this._btnSendSmsCode.Text = "获取验证码";
            this._btnSendSmsCode.UseVisualStyleBackColor = true;
            this._btnSendSmsCode.Click += new System.EventHandler(this.BtnSendSmsCodeOnClick);
            // 
            // _txtSmsCode
            // 
            this._txtSmsCode.Location = new System.Drawing.Point(112, 92);
            this._txtSmsCode.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._txtSmsCode.MaxLength = 6;
            this._txtSmsCode.Name = "_txtSmsCode";
            this._txtSmsCode.Size = new System.Drawing.Size(166, 25);
            this._txtSmsCode.TabIndex = 3;
            this._txtSmsCode.TextChanged += new System.EventHandler(this.PhoneAuthInputOnTextChanged);
            // 
            // _lblSmsCodeCaption
            // 
            this._lblSmsCodeCaption.Location = new System.Drawing.Point(23, 92);
            this._lblSmsCodeCaption.Name = "_lblSmsCodeCaption";
            this._lblSmsCodeCaption.Size = new System.Drawing.Size(82, 29);
            this._lblSmsCodeCaption.TabIndex = 2;
            this._lblSmsCodeCaption.Text = "手机验证码:";
            this._lblSmsCodeCaption.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // _txtPhoneNumber
            // 
            this._txtPhoneNumber.Location = new System.Drawing.Point(112, 45);
            this._txtPhoneNumber.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._txtPhoneNumber.MaxLength = 11;
            this._txtPhoneNumber.Name = "_txtPhoneNumber";
            this._txtPhoneNumber.Size = new System.Drawing.Size(294, 25);
            this._txtPhoneNumber.TabIndex = 1;
            this._txtPhoneNumber.TextChanged += new System.EventHandler(this.PhoneAuthInputOnTextChanged);
            // 
            // _lblPhoneCaption
            // 
            this._lblPhoneCaption.Location = new System.Drawing.Point(23, 45);
            this._lblPhoneCaption.Name = "_lblPhoneCaption";
            this._lblPhoneCaption.Size = new System.Drawing.Size(82, 29);
            this._lblPhoneCaption.TabIndex = 0;
            this._lblPhoneCaption.Text = "手机号码:";
            this._lblPhoneCaption.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // _grpMelleVexAccount
            // 
            this._grpMelleVexAccount.Controls.Add(this._lblMelleVexLoginInfo);
            this._grpMelleVexAccount.Controls.Add(this._lstMelleVexServerRoles);
            this._grpMelleVexAccount.Controls.Add(this._lblMelleVexRoleInfo);
            this._grpMelleVexAccount.Controls.Add(this._btnRefreshMelleVexOpenIds);
            this._grpMelleVexAccount.Controls.Add(this._btnSwitchMelleVexOpenId);
            this._grpMelleVexAccount.Controls.Add(this._cmbMelleVexOpenId);
            this._grpMelleVexAccount.Controls.Add(this._lblMelleVexOpenIdCaption);
            this._grpMelleVexAccount.Location = new System.Drawing.Point(1029, 452);
            this._grpMelleVexAccount.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._grpMelleVexAccount.Name = "_grpMelleVexAccount";
            this._grpMelleVexAccount.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._grpMelleVexAccount.Size = new System.Drawing.Size(594, 362);
            this._grpMelleVexAccount.TabIndex = 18;
            this._grpMelleVexAccount.TabStop = false;
            this._grpMelleVexAccount.Text = "星辉账号";
            // 
            // _lblMelleVexLoginInfo
            // 
            this._lblMelleVexLoginInfo.Location = new System.Drawing.Point(23, 158);
            this._lblMelleVexLoginInfo.Name = "_lblMelleVexLoginInfo";
            this._lblMelleVexLoginInfo.Size = new System.Drawing.Size(549, 42);
            this._lblMelleVexLoginInfo.TabIndex = 5;
            this._lblMelleVexLoginInfo.Text = "登录: 暂无";
            // 
            // _lstMelleVexServerRoles
            // 
            this._lstMelleVexServerRoles.FormattingEnabled = true;
            this._lstMelleVexServerRoles.ItemHeight = 15;
            this._lstMelleVexServerRoles.Location = new System.Drawing.Point(23, 208);
            this._lstMelleVexServerRoles.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._lstMelleVexServerRoles.Name = "_lstMelleVexServerRoles";
            this._lstMelleVexServerRoles.Size = new System.Drawing.Size(548, 124);
            this._lstMelleVexServerRoles.TabIndex = 6;
            // 
            // _lblMelleVexRoleInfo
            // 
            this._lblMelleVexRoleInfo.Location = new System.Drawing.Point(23, 90);
            this._lblMelleVexRoleInfo.Name = "_lblMelleVexRoleInfo";
            this._lblMelleVexRoleInfo.Size = new System.Drawing.Size(549, 60);
            this._lblMelleVexRoleInfo.TabIndex = 4;
            this._lblMelleVexRoleInfo.Text = "角色: 暂无";
            // 
            // _btnRefreshMelleVexOpenIds
            // 
            this._btnRefreshMelleVexOpenIds.Location = new System.Drawing.Point(501, 35);
            this._btnRefreshMelleVexOpenIds.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._btnRefreshMelleVexOpenIds.Name = "_btnRefreshMelleVexOpenIds";
            this._btnRefreshMelleVexOpenIds.Size = new System.Drawing.Size(71, 32);
            this._btnRefreshMelleVexOpenIds.TabIndex = 3;
            this._btnRefreshMelleVexOpenIds.Text = "刷新";
            this._btnRefreshMelleVexOpenIds.UseVisualStyleBackColor = true;
            this._btnRefreshMelleVexOpenIds.Click += new System.EventHandler(this.BtnRefreshMelleVexOpenIdsOnClick);
            // 
            // _btnSwitchMelleVexOpenId
            // 
            this._btnSwitchMelleVexOpenId.Location = new System.Drawing.Point(414, 35);
            this._btnSwitchMelleVexOpenId.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._btnSwitchMelleVexOpenId.Name = "_btnSwitchMelleVexOpenId";
            this._btnSwitchMelleVexOpenId.Size = new System.Drawing.Size(80, 32);
            this._btnSwitchMelleVexOpenId.TabIndex = 2;
            this._btnSwitchMelleVexOpenId.Text = "切换";
            this._btnSwitchMelleVexOpenId.UseVisualStyleBackColor = true;
            this._btnSwitchMelleVexOpenId.Click += new System.EventHandler(this.BtnSwitchMelleVexOpenIdOnClick);
            // 
            // _cmbMelleVexOpenId
            // 
            this._cmbMelleVexOpenId.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cmbMelleVexOpenId.FormattingEnabled = true;
            this._cmbMelleVexOpenId.Location = new System.Drawing.Point(112, 39);
            this._cmbMelleVexOpenId.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._cmbMelleVexOpenId.Name = "_cmbMelleVexOpenId";
            this._cmbMelleVexOpenId.Size = new System.Drawing.Size(294, 23);
            this._cmbMelleVexOpenId.TabIndex = 1;
            this._cmbMelleVexOpenId.SelectedIndexChanged += new System.EventHandler(this.CmbMelleVexOpenIdOnSelectedIndexChanged);
            // 
            // _lblMelleVexOpenIdCaption
            // 
            this._lblMelleVexOpenIdCaption.Location = new System.Drawing.Point(23, 38);
            this._lblMelleVexOpenIdCaption.Name = "_lblMelleVexOpenIdCaption";
            this._lblMelleVexOpenIdCaption.Size = new System.Drawing.Size(82, 29);
            this._lblMelleVexOpenIdCaption.TabIndex = 0;
            this._lblMelleVexOpenIdCaption.Text = "OpenID:";
            this._lblMelleVexOpenIdCaption.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // _lblStatus
            // 
            this._lblStatus.Location = new System.Drawing.Point(14, 185);
            this._lblStatus.Name = "_lblStatus";
            this._lblStatus.Size = new System.Drawing.Size(983, 25);
            this._lblStatus.TabIndex = 15;
            this._lblStatus.Text = "状态: 待初始化";
            // 
            // _grpNews
            // 
            this._grpNews.Controls.Add(this._lvNews);
            this._grpNews.Location = new System.Drawing.Point(14, 218);
            this._grpNews.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._grpNews.Name = "_grpNews";
            this._grpNews.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._grpNews.Size = new System.Drawing.Size(994, 225);
            this._grpNews.TabIndex = 16;
            this._grpNews.TabStop = false;
            this._grpNews.Text = "新闻公告";
            // 
            // _lvNews
            // 
            this._lvNews.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this._colNewsTitle,
            this._colNewsType,
            this._colNewsDate});
            this._lvNews.FullRowSelect = true;
            this._lvNews.GridLines = true;
            this._lvNews.HideSelection = false;
            this._lvNews.Location = new System.Drawing.Point(11, 28);
            this._lvNews.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._lvNews.Name = "_lvNews";
            this._lvNews.Size = new System.Drawing.Size(971, 180);
            this._lvNews.TabIndex = 0;
            this._lvNews.UseCompatibleStateImageBehavior = false;
            this._lvNews.View = System.Windows.Forms.View.Details;
            this._lvNews.MouseClick += new System.Windows.Forms.MouseEventHandler(this.LvNewsOnMouseClick);
            // 
            // _colNewsTitle
            // 
            this._colNewsTitle.Text = "标题";
            this._colNewsTitle.Width = 560;
            // 
            // _colNewsType
            // 
            this._colNewsType.Text = "类型";
            this._colNewsType.Width = 100;
            // 
            // _colNewsDate
            // 
            this._colNewsDate.Text = "日期";
            this._colNewsDate.Width = 160;
            // 
            // _grpLog
            // 
            this._grpLog.Controls.Add(this._txtLog);
            this._grpLog.Location = new System.Drawing.Point(14, 452);
            this._grpLog.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._grpLog.Name = "_grpLog";
            this._grpLog.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._grpLog.Size = new System.Drawing.Size(994, 362);
            this._grpLog.TabIndex = 17;
            this._grpLog.TabStop = false;
            this._grpLog.Text = "运行日志";
            // 
            // _txtLog
            // 
            this._txtLog.Font = new System.Drawing.Font("Consolas", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._txtLog.Location = new System.Drawing.Point(11, 28);
            this._txtLog.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this._txtLog.Multiline = true;
            this._txtLog.Name = "_txtLog";
            this._txtLog.ReadOnly = true;
            this._txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this._txtLog.Size = new System.Drawing.Size(971, 318);
            this._txtLog.TabIndex = 0;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1646, 1125);
            this.Controls.Add(this._grpLog);
            this.Controls.Add(this._grpPhoneAuth);
            this.Controls.Add(this._grpMelleVexAccount);
            this.Controls.Add(this._grpNews);
            this.Controls.Add(this._lblStatus);
            this.Controls.Add(this._btnCharge);
            this.Controls.Add(this._btnOpenWebView);
            this.Controls.Add(this._btnInstallToQqHall);
            this.Controls.Add(this._btnChangeGameRoot);
            this.Controls.Add(this._btnClearCache);
            this.Controls.Add(this._btnReloadConfig);
            this.Controls.Add(this._btnUpdateNow);
            this.Controls.Add(this._btnCheckVersion);
            this.Controls.Add(this._btnStart);
            this.Controls.Add(this._progressBar);
            this.Controls.Add(this._lblProgressDetail);
            this.Controls.Add(this._lblVersion);
            this.Controls.Add(this._lblServerStatus);
            this.Controls.Add(this._cmbServer);
            this.Controls.Add(this._lblServerCaption);
            this.Controls.Add(this._lblGameRoot);
            this.Controls.Add(this._lblConfigSource);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "经典 WinForms 登录器 (.NET 4.0)";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainFormOnFormClosing);
            this.Shown += new System.EventHandler(this.MainFormOnShown);
            this._grpPhoneAuth.ResumeLayout(false);
            this._grpPhoneAuth.PerformLayout();
            this._grpMelleVexAccount.ResumeLayout(false);
            this._grpNews.ResumeLayout(false);
            this._grpLog.ResumeLayout(false);
            this._grpLog.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
