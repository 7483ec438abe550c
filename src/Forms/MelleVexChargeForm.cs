/*
 * Runs a charge-order dialog. The user enters a role ID, product ID and quantity and picks a
 * payment method. The order is created through the payment service on a thread-pool thread. The
 * result is shown in the form: order numbers, product name, amount, gold and a QR image. The QR
 * image is decoded from Base64 content or downloaded from a URL. The `_isBusy` flag ties submit
 * and result together: it disables input while a request is in flight and blocks a second submit.
 * `ApplyOrderResult` stores `_queryUrl`, which the query button later opens in a browser. The
 * constructor must build controls first, then bind defaults, then refresh enabled state.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using GameLauncher.Core;
using GameLauncher.Models;
using GameLauncher.Utils;

namespace GameLauncher.Forms
{
    /// <summary>
    /// 星辉手机支付下单窗口。
    /// 受控下单：仅可选商品 + 数量 + 支付方式，金额由服务端按商品主数据自动计算。
    /// </summary>
    public sealed class MelleVexChargeForm : Form
    {
        /// <summary>
        /// May be null; `BindDefaults` shows a placeholder and `TryBuildRequest` refuses to submit
        /// in that case.
        /// </summary>
        private readonly ServerInfo _server;
        private readonly AuthInfo _auth;
        /// <summary>
        /// Never null after normal construction, because the constructor creates a default service
        /// when none is passed.
        /// </summary>
        private readonly MelleVexPaymentService _paymentService;

        private Label _lblServerValue;
        private Label _lblOpenIdValue;
        private TextBox _txtRoleId;
        private TextBox _txtProductId;
        private TextBox _txtQuantity;
        private TextBox _txtProductName;
        private TextBox _txtPayAmount;
        private TextBox _txtGold;
        private ComboBox _cmbPayment;
        private TextBox _txtAppAttach;
        private Label _lblHint;
        private Button _btnSubmit;
        private Button _btnClose;
        private Button _btnOpenQuery;
        private PictureBox _picQr;
        private Label _lblAppTransNo;
        private Label _lblTransNo;
        private Label _lblPaymentType;

        /// <summary>
        /// True from a valid submit until the result callback runs on the UI thread. While true,
        /// inputs, Submit and Close are disabled and further submits return at once.
        /// </summary>
        private bool _isBusy;
        private Label lblServer;
        private Label lblOpenId;
        private GroupBox grpOrder;
        private Label lblRoleId;
        private Label lblProductId;
        private Label lblQuantity;
        private Label lblPayment;
        private Label lblProductName;
        private Label lblPayAmount;
        private Label lblGold;
        private Label lblAppAttach;
        private Label lblHintOrder;
        private GroupBox grpResult;
        private Label lblAppTransNoCaption;
        private Label lblTransNoCaption;
        private Label lblPaymentTypeCaption;
        private Label lblResultHint;

        /// <summary>
        /// True when the form is hosted in the Visual Studio designer rather than run.
        /// </summary>
        private static bool IsDesignTime
        {
            get { return LicenseManager.UsageMode == LicenseUsageMode.Designtime; }
        }

        public MelleVexChargeForm(ServerInfo server, AuthInfo auth, MelleVexPaymentService paymentService)
        {
            // In the designer only the layout is built; `BindDefaults` and `RefreshUiState` are
            // skipped, and service and auth stay unset.
            if (IsDesignTime)
            {
                InitializeComponent();
                return;
            }

            _server = server;
            _auth = auth;
            // A null service is replaced here, so the worker thread can call `CreateOrder` without
            // a null check.
            _paymentService = paymentService ?? new MelleVexPaymentService();

            InitializeComponent();
            BindDefaults();
            RefreshUiState();
        }

        /// <summary>
        /// Empty until an order result supplies a link; the query button is enabled only while this
        /// is non-blank.
        /// </summary>
        private string _queryUrl = string.Empty;

        /// <summary>
        /// The QR bitmap is created by `ApplyOrderResult` with `new Bitmap`, so the form releases
        /// it here before base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _picQr != null && _picQr.Image != null)
            {
                _picQr.Image.Dispose();
                _picQr.Image = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style layout. The payment list holds two fixed strings, which are sent to the
        /// service as the `Payment` value. Name, amount, gold and attach boxes are read-only and
        /// filled only from a server result.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MelleVexChargeForm));
            lblServer = new Label();
            _lblServerValue = new Label();
            lblOpenId = new Label();
            _lblOpenIdValue = new Label();
            grpOrder = new GroupBox();
            lblRoleId = new Label();
            _txtRoleId = new TextBox();
            lblProductId = new Label();
            _txtProductId = new TextBox();
            lblQuantity = new Label();
            _txtQuantity = new TextBox();
            lblPayment = new Label();
            _cmbPayment = new ComboBox();
            lblProductName = new Label();
            _txtProductName = new TextBox();
            lblPayAmount = new Label();
            _txtPayAmount = new TextBox();
            lblGold = new Label();
            _txtGold = new TextBox();
            lblAppAttach = new Label();
            _txtAppAttach = new TextBox();
            lblHintOrder = new Label();
            _lblHint = new Label();
            grpResult = new GroupBox();
            _picQr = new PictureBox();
            lblAppTransNoCaption = new Label();
            _lblAppTransNo = new Label();
            lblTransNoCaption = new Label();
            _lblTransNo = new Label();
            lblPaymentTypeCaption = new Label();
            _lblPaymentType = new Label();
            _btnOpenQuery = new Button();
            lblResultHint = new Label();
            _btnClose = new Button();
            _btnSubmit = new Button();
            grpOrder.SuspendLayout();
            grpResult.SuspendLayout();
            ((ISupportInitialize)_picQr).BeginInit();
            SuspendLayout();
            //
            // lblServer
            //
            lblServer.Location = new Point(18, 18);
            lblServer.Name = "lblServer";
            lblServer.Size = new Size(90, 22);
            lblServer.TabIndex = 5;
            lblServer.Text = "当前服务器";
            lblServer.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _lblServerValue
            //
            _lblServerValue.BorderStyle = BorderStyle.Fixed3D;
            _lblServerValue.Location = new Point(116, 18);
            _lblServerValue.Name = "_lblServerValue";
            _lblServerValue.Size = new Size(620, 22);
            _lblServerValue.TabIndex = 6;
            _lblServerValue.TextAlign = ContentAlignment.MiddleLeft;
            //
            // lblOpenId
            //
            lblOpenId.Location = new Point(18, 46);
            lblOpenId.Name = "lblOpenId";
            lblOpenId.Size = new Size(90, 22);
            lblOpenId.TabIndex = 7;
            lblOpenId.Text = "当前OpenId";
            lblOpenId.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _lblOpenIdValue
            //
            _lblOpenIdValue.BorderStyle = BorderStyle.Fixed3D;
            _lblOpenIdValue.Location = new Point(116, 46);
            _lblOpenIdValue.Name = "_lblOpenIdValue";
            _lblOpenIdValue.Size = new Size(620, 22);
            _lblOpenIdValue.TabIndex = 8;
            _lblOpenIdValue.TextAlign = ContentAlignment.MiddleLeft;
            //
            // grpOrder
            //
            grpOrder.Controls.Add(lblRoleId);
            grpOrder.Controls.Add(_txtRoleId);
            grpOrder.Controls.Add(lblProductId);
            grpOrder.Controls.Add(_txtProductId);
            grpOrder.Controls.Add(lblQuantity);
            grpOrder.Controls.Add(_txtQuantity);
            grpOrder.Controls.Add(lblPayment);
            grpOrder.Controls.Add(_cmbPayment);
            grpOrder.Controls.Add(lblProductName);
            grpOrder.Controls.Add(_txtProductName);
            grpOrder.Controls.Add(lblPayAmount);
            grpOrder.Controls.Add(_txtPayAmount);
            grpOrder.Controls.Add(lblGold);
            grpOrder.Controls.Add(_txtGold);
            grpOrder.Controls.Add(lblAppAttach);
            grpOrder.Controls.Add(_txtAppAttach);
            grpOrder.Controls.Add(lblHintOrder);
            grpOrder.Location = new Point(16, 80);
            grpOrder.Name = "grpOrder";
            grpOrder.Size = new Size(728, 220);
            grpOrder.TabIndex = 0;
            grpOrder.TabStop = false;
            grpOrder.Text = "下单参数";
            //
            // lblRoleId
            //
            lblRoleId.Location = new Point(18, 32);
            lblRoleId.Name = "lblRoleId";
            lblRoleId.Size = new Size(72, 22);
            lblRoleId.TabIndex = 0;
            lblRoleId.Text = "角色ID";
            lblRoleId.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _txtRoleId
            //
            _txtRoleId.Location = new Point(96, 30);
            _txtRoleId.Name = "_txtRoleId";
            _txtRoleId.Size = new Size(220, 25);
            _txtRoleId.TabIndex = 1;
            //
            // lblProductId
            //
            lblProductId.Location = new Point(360, 32);
            lblProductId.Name = "lblProductId";
            lblProductId.Size = new Size(72, 22);
            lblProductId.TabIndex = 2;
            lblProductId.Text = "商品ID";
            lblProductId.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _txtProductId
            //
            _txtProductId.Location = new Point(440, 30);
            _txtProductId.Name = "_txtProductId";
            _txtProductId.Size = new Size(250, 25);
            _txtProductId.TabIndex = 3;
            //
            // lblQuantity
            //
            lblQuantity.Location = new Point(18, 68);
            lblQuantity.Name = "lblQuantity";
            lblQuantity.Size = new Size(72, 22);
            lblQuantity.TabIndex = 4;
            lblQuantity.Text = "购买数量";
            lblQuantity.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _txtQuantity
            //
            _txtQuantity.Location = new Point(96, 66);
            _txtQuantity.Name = "_txtQuantity";
            _txtQuantity.Size = new Size(220, 25);
            _txtQuantity.TabIndex = 5;
            //
            // lblPayment
            //
            lblPayment.Location = new Point(360, 68);
            lblPayment.Name = "lblPayment";
            lblPayment.Size = new Size(72, 22);
            lblPayment.TabIndex = 6;
            lblPayment.Text = "支付方式";
            lblPayment.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _cmbPayment
            //
            _cmbPayment.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbPayment.Items.AddRange(new object[] { "weixin-weixin", "alipay-alipay" });
            _cmbPayment.Location = new Point(440, 66);
            _cmbPayment.Name = "_cmbPayment";
            _cmbPayment.Size = new Size(250, 23);
            _cmbPayment.TabIndex = 7;
            //
            // lblProductName
            //
            lblProductName.Location = new Point(18, 104);
            lblProductName.Name = "lblProductName";
            lblProductName.Size = new Size(72, 22);
            lblProductName.TabIndex = 8;
            lblProductName.Text = "商品名称";
            lblProductName.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _txtProductName
            //
            _txtProductName.Location = new Point(96, 102);
            _txtProductName.Name = "_txtProductName";
            _txtProductName.ReadOnly = true;
            _txtProductName.Size = new Size(220, 25);
            _txtProductName.TabIndex = 9;
            //
            // lblPayAmount
            //
            lblPayAmount.Location = new Point(360, 104);
            lblPayAmount.Name = "lblPayAmount";
            lblPayAmount.Size = new Size(72, 22);
            lblPayAmount.TabIndex = 10;
            lblPayAmount.Text = "金额(分)";
            lblPayAmount.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _txtPayAmount
            //
            _txtPayAmount.Location = new Point(440, 102);
            _txtPayAmount.Name = "_txtPayAmount";
            _txtPayAmount.ReadOnly = true;
            _txtPayAmount.Size = new Size(250, 25);
            _txtPayAmount.TabIndex = 11;
            //
            // lblGold
            //
            lblGold.Location = new Point(18, 140);
            lblGold.Name = "lblGold";
            lblGold.Size = new Size(72, 22);
            lblGold.TabIndex = 12;
            lblGold.Text = "发货金币";
            lblGold.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _txtGold
            //
            _txtGold.Location = new Point(96, 138);
            _txtGold.Name = "_txtGold";
            _txtGold.ReadOnly = true;
            _txtGold.Size = new Size(220, 25);
            _txtGold.TabIndex = 13;
            //
            // lblAppAttach
            //
            lblAppAttach.Location = new Point(360, 140);
            lblAppAttach.Name = "lblAppAttach";
            lblAppAttach.Size = new Size(72, 22);
            lblAppAttach.TabIndex = 14;
            lblAppAttach.Text = "app_attach";
            lblAppAttach.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _txtAppAttach
            //
            _txtAppAttach.Location = new Point(440, 138);
            _txtAppAttach.Name = "_txtAppAttach";
            _txtAppAttach.ReadOnly = true;
            _txtAppAttach.Size = new Size(250, 25);
            _txtAppAttach.TabIndex = 15;
            //
            // lblHintOrder
            //
            lblHintOrder.ForeColor = Color.DimGray;
            lblHintOrder.Location = new Point(18, 174);
            lblHintOrder.Name = "lblHintOrder";
            lblHintOrder.Size = new Size(672, 32);
            lblHintOrder.TabIndex = 16;
            lblHintOrder.Text = "说明：必须先完成星辉手机登录；客户端需要提供商品ID与数量，服务端会校验角色归属并回填最终商品名、总金额和发货数量。若与预期不符，可直接取消支付。";
            //
            // _lblHint
            //
            _lblHint.ForeColor = Color.FromArgb(40, 40, 40);
            _lblHint.Location = new Point(18, 308);
            _lblHint.Name = "_lblHint";
            _lblHint.Size = new Size(726, 22);
            _lblHint.TabIndex = 1;
            _lblHint.Text = "请填写参数后点击\"立即下单\"。";
            //
            // grpResult
            //
            grpResult.Controls.Add(_picQr);
            grpResult.Controls.Add(lblAppTransNoCaption);
            grpResult.Controls.Add(_lblAppTransNo);
            grpResult.Controls.Add(lblTransNoCaption);
            grpResult.Controls.Add(_lblTransNo);
            grpResult.Controls.Add(lblPaymentTypeCaption);
            grpResult.Controls.Add(_lblPaymentType);
            grpResult.Controls.Add(_btnOpenQuery);
            grpResult.Controls.Add(lblResultHint);
            grpResult.Location = new Point(16, 336);
            grpResult.Name = "grpResult";
            grpResult.Size = new Size(728, 244);
            grpResult.TabIndex = 2;
            grpResult.TabStop = false;
            grpResult.Text = "支付结果";
            //
            // _picQr
            //
            _picQr.BorderStyle = BorderStyle.FixedSingle;
            _picQr.Location = new Point(18, 28);
            _picQr.Name = "_picQr";
            _picQr.Size = new Size(220, 200);
            _picQr.SizeMode = PictureBoxSizeMode.Zoom;
            _picQr.TabIndex = 0;
            _picQr.TabStop = false;
            //
            // lblAppTransNoCaption
            //
            lblAppTransNoCaption.Location = new Point(262, 38);
            lblAppTransNoCaption.Name = "lblAppTransNoCaption";
            lblAppTransNoCaption.Size = new Size(80, 22);
            lblAppTransNoCaption.TabIndex = 1;
            lblAppTransNoCaption.Text = "CP订单号";
            lblAppTransNoCaption.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _lblAppTransNo
            //
            _lblAppTransNo.BorderStyle = BorderStyle.Fixed3D;
            _lblAppTransNo.Location = new Point(344, 38);
            _lblAppTransNo.Name = "_lblAppTransNo";
            _lblAppTransNo.Size = new Size(350, 22);
            _lblAppTransNo.TabIndex = 2;
            _lblAppTransNo.TextAlign = ContentAlignment.MiddleLeft;
            //
            // lblTransNoCaption
            //
            lblTransNoCaption.Location = new Point(262, 72);
            lblTransNoCaption.Name = "lblTransNoCaption";
            lblTransNoCaption.Size = new Size(80, 22);
            lblTransNoCaption.TabIndex = 3;
            lblTransNoCaption.Text = "星辉订单号";
            lblTransNoCaption.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _lblTransNo
            //
            _lblTransNo.BorderStyle = BorderStyle.Fixed3D;
            _lblTransNo.Location = new Point(344, 72);
            _lblTransNo.Name = "_lblTransNo";
            _lblTransNo.Size = new Size(350, 22);
            _lblTransNo.TabIndex = 4;
            _lblTransNo.TextAlign = ContentAlignment.MiddleLeft;
            //
            // lblPaymentTypeCaption
            //
            lblPaymentTypeCaption.Location = new Point(262, 106);
            lblPaymentTypeCaption.Name = "lblPaymentTypeCaption";
            lblPaymentTypeCaption.Size = new Size(80, 22);
            lblPaymentTypeCaption.TabIndex = 5;
            lblPaymentTypeCaption.Text = "支付类型";
            lblPaymentTypeCaption.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _lblPaymentType
            //
            _lblPaymentType.BorderStyle = BorderStyle.Fixed3D;
            _lblPaymentType.Location = new Point(344, 106);
            _lblPaymentType.Name = "_lblPaymentType";
            _lblPaymentType.Size = new Size(350, 22);
            _lblPaymentType.TabIndex = 6;
            _lblPaymentType.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _btnOpenQuery
            //
            _btnOpenQuery.Location = new Point(262, 146);
            _btnOpenQuery.Name = "_btnOpenQuery";
            _btnOpenQuery.Size = new Size(170, 32);
            _btnOpenQuery.TabIndex = 7;
            _btnOpenQuery.Text = "打开查询/支付页面";
            _btnOpenQuery.UseVisualStyleBackColor = true;
            _btnOpenQuery.Click += BtnOpenQueryOnClick;
            //
            // lblResultHint
            //
            lblResultHint.ForeColor = Color.DimGray;
            lblResultHint.Location = new Point(262, 188);
            lblResultHint.Name = "lblResultHint";
            lblResultHint.Size = new Size(432, 36);
            lblResultHint.TabIndex = 8;
            lblResultHint.Text = "成功下单后会在左侧显示二维码。若二维码无法显示，可使用\"打开查询/支付页面\"跳转外部浏览器继续支付。";
            //
            // _btnClose
            //
            _btnClose.Location = new Point(644, 594);
            _btnClose.Name = "_btnClose";
            _btnClose.Size = new Size(100, 32);
            _btnClose.TabIndex = 3;
            _btnClose.Text = "关闭";
            _btnClose.UseVisualStyleBackColor = true;
            _btnClose.Click += BtnCloseOnClick;
            //
            // _btnSubmit
            //
            _btnSubmit.Location = new Point(528, 594);
            _btnSubmit.Name = "_btnSubmit";
            _btnSubmit.Size = new Size(108, 32);
            _btnSubmit.TabIndex = 4;
            _btnSubmit.Text = "立即下单";
            _btnSubmit.UseVisualStyleBackColor = true;
            _btnSubmit.Click += BtnSubmitOnClick;
            //
            // MelleVexChargeForm
            //
            ClientSize = new Size(760, 640);
            Controls.Add(grpOrder);
            Controls.Add(_lblHint);
            Controls.Add(grpResult);
            Controls.Add(_btnClose);
            Controls.Add(_btnSubmit);
            Controls.Add(lblServer);
            Controls.Add(_lblServerValue);
            Controls.Add(lblOpenId);
            Controls.Add(_lblOpenIdValue);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "MelleVexChargeForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "充值下单";
            grpOrder.ResumeLayout(false);
            grpOrder.PerformLayout();
            grpResult.ResumeLayout(false);
            ((ISupportInitialize)_picQr).EndInit();
            ResumeLayout(false);
        }

        /// <summary>
        /// Fills labels from server and auth. For example, server `Id` 3 with `Name` "A" shows "3服
        /// A". It pre-fills product 401 and quantity 1 and clears the server-filled fields.
        /// </summary>
        private void BindDefaults()
        {
            _lblServerValue.Text = _server != null
                ? _server.Id.ToString() + "服 " + (_server.Name ?? string.Empty)
                : "(未选择)";
            _lblOpenIdValue.Text = _auth == null ? string.Empty : (_auth.OpenId ?? string.Empty);
            _txtProductId.Text = "401";
            _txtQuantity.Text = "1";
            _txtProductName.Text = string.Empty;
            _txtPayAmount.Text = string.Empty;
            _txtGold.Text = string.Empty;
            _txtAppAttach.Text = string.Empty;
            // Selecting index 0 means `SelectedItem` is normally non-null when the request is
            // built.
            _cmbPayment.SelectedIndex = 0;
            // Stays disabled until a result provides a query or QR link.
            _btnOpenQuery.Enabled = false;
        }

        private void BtnSubmitOnClick(object sender, EventArgs e)
        {
            if (_isBusy)
            {
                return;
            }

            XhChargeOrderRequest request;
            string error;
            if (!TryBuildRequest(out request, out error))
            {
                SetHint(error, true);
                return;
            }

            _isBusy = true;
            RefreshUiState();
            SetHint("正在创建订单...", false);

            // The service call runs off the UI thread. The result comes back through `SafeInvoke`,
            // where the busy flag is cleared before the result is applied and the controls are
            // re-enabled. If the form was disposed meanwhile, the callback is dropped.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                XhChargeOrderResult result = _paymentService.CreateOrder(_auth, _server, request);
                SafeInvoke(() =>
                {
                    _isBusy = false;
                    ApplyOrderResult(result);
                    RefreshUiState();
                });
            });
        }

        private void BtnOpenQueryOnClick(object sender, EventArgs e)
        {
            // Only enabled after a result with a link, but checked again since the field may be
            // blank.
            if (string.IsNullOrWhiteSpace(_queryUrl))
            {
                return;
            }

            Uri queryUri;
            // Only absolute http or https links are opened; any other scheme or a relative string
            // is rejected before the shell is involved.
            if (!Uri.TryCreate(_queryUrl, UriKind.Absolute, out queryUri)
                || (queryUri.Scheme != Uri.UriSchemeHttp && queryUri.Scheme != Uri.UriSchemeHttps))
            {
                SetHint("打开支付查询页失败: 链接无效", true);
                return;
            }

            try
            {
                // `UseShellExecute` hands the URL to the system's default handler, normally the
                // browser.
                Process.Start(new ProcessStartInfo { FileName = queryUri.AbsoluteUri, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Error("打开支付查询页失败: " + _queryUrl, ex);
                SetHint("打开支付查询页失败: " + ex.Message, true);
            }
        }

        private void BtnCloseOnClick(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure. On failure `request` stays null
        /// and `error` holds the message shown by the caller. Only role, product, quantity and
        /// payment go into the request; amounts come back from the server.
        /// </summary>
        private bool TryBuildRequest(out XhChargeOrderRequest request, out string error)
        {
            request = null;
            error = string.Empty;

            // Only a valid login from the MelleVex platform may place an order; other logins are
            // refused before any network call.
            if (_auth == null || !_auth.IsValid || !AuthPlatform.IsMelleVex(_auth.Platform))
            {
                error = "当前未完成星辉登录，请先短信登录后再下单。";
                return false;
            }

            if (_server == null || _server.Id <= 0)
            {
                error = "当前未选择有效服务器。";
                return false;
            }

            string roleId = (_txtRoleId.Text ?? string.Empty).Trim();
            string productId = (_txtProductId.Text ?? string.Empty).Trim();
            string quantityText = (_txtQuantity.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(roleId))
            {
                error = "角色ID不能为空。";
                return false;
            }

            if (string.IsNullOrWhiteSpace(productId))
            {
                error = "商品ID不能为空。";
                return false;
            }

            int quantity;
            // "05" parses to 5. "0", "-1", "1.5", "abc" and values above `int.MaxValue` all fail
            // here.
            if (!int.TryParse(quantityText, out quantity) || quantity <= 0)
            {
                error = "购买数量必须是正整数。";
                return false;
            }

            request = new XhChargeOrderRequest
            {
                RoleId = roleId,
                ProductId = productId,
                Quantity = quantity,
                Payment = _cmbPayment.SelectedItem != null ? _cmbPayment.SelectedItem.ToString() : "weixin-weixin"
            };
            return true;
        }

        /// <summary>
        /// Runs on the UI thread via `SafeInvoke`. Fields are filled from the result whether or not
        /// `IsOk` is true.
        /// </summary>
        private void ApplyOrderResult(XhChargeOrderResult result)
        {
            if (result == null)
            {
                SetHint("下单失败：空响应", true);
                return;
            }

            _lblAppTransNo.Text = result.AppTransNo ?? string.Empty;
            _lblTransNo.Text = result.TransNo ?? string.Empty;
            _lblPaymentType.Text = result.PaymentType ?? string.Empty;
            // `QueryUrl` is preferred; if it is blank, `QrCodeUrl` is used as the link for the
            // browser button.
            _queryUrl = string.IsNullOrWhiteSpace(result.QueryUrl)
                ? (result.QrCodeUrl ?? string.Empty)
                : result.QueryUrl;
            _btnOpenQuery.Enabled = !string.IsNullOrWhiteSpace(_queryUrl);

            // The server's product ID and quantity replace the user's input only when present and
            // positive. The other fields are overwritten every time, so a `PayAmt` of 0 shows as
            // blank.
            if (!string.IsNullOrWhiteSpace(result.ProductId))
            {
                _txtProductId.Text = result.ProductId;
            }
            if (result.Quantity > 0)
            {
                _txtQuantity.Text = result.Quantity.ToString();
            }
            _txtProductName.Text = result.ProductName ?? string.Empty;
            _txtPayAmount.Text = result.PayAmt > 0 ? result.PayAmt.ToString() : string.Empty;
            _txtGold.Text = result.Gold > 0 ? result.Gold.ToString() : string.Empty;
            _txtAppAttach.Text = result.AppAttach ?? string.Empty;

            // The previous order's bitmap is released before a new one is loaded, or cleared when
            // the new result has no image.
            if (_picQr.Image != null)
            {
                _picQr.Image.Dispose();
                _picQr.Image = null;
            }

            // Base64 `Content` takes precedence over `QrCodeUrl`. `new Bitmap` copies the decoded
            // image because GDI+ images from `Image.FromStream` need their stream kept open, and
            // the stream is closed at the end of the `using`.
            if (!string.IsNullOrWhiteSpace(result.Content))
            {
                try
                {
                    using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(result.Content)))
                    using (Image image = Image.FromStream(stream))
                    {
                        _picQr.Image = new Bitmap(image);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("二维码内容解析失败", ex);
                    SetHint("下单成功，但二维码解析失败，可使用\"打开查询/支付页面\"。", true);
                }
            }
            else if (!string.IsNullOrWhiteSpace(result.QrCodeUrl))
            {
                try
                {
                    // A synchronous download on the UI thread, limited to 15 seconds for connect
                    // and for read.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(result.QrCodeUrl);
                    request.Method = "GET";
                    request.Timeout = 15000;
                    request.ReadWriteTimeout = 15000;
                    request.UserAgent = "GameLauncher/1.0";
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (Stream stream = response.GetResponseStream())
                    using (Image image = Image.FromStream(stream))
                    {
                        _picQr.Image = new Bitmap(image);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("二维码链接加载失败", ex);
                    SetHint("下单成功，但二维码下载失败，可使用\"打开查询/支付页面\"。", true);
                }
            }

            // Replaces any QR failure hint set above, so the label ends showing the order status
            // and the server's `Msg`.
            SetHint(result.IsOk ? "下单成功: " + result.Msg : "下单失败: " + result.Msg, !result.IsOk);
        }

        /// <summary>
        /// Close is disabled while busy as well, so the form stays open until the callback runs.
        /// The three read-only value boxes are kept disabled regardless of state.
        /// </summary>
        private void RefreshUiState()
        {
            bool enabled = !_isBusy;
            _txtRoleId.Enabled = enabled;
            _txtProductId.Enabled = enabled;
            _txtQuantity.Enabled = enabled;
            _txtProductName.Enabled = false;
            _txtPayAmount.Enabled = false;
            _txtGold.Enabled = false;
            _cmbPayment.Enabled = enabled;
            _btnSubmit.Enabled = enabled;
            _btnClose.Enabled = enabled;
        }

        private void SetHint(string message, bool isError)
        {
            // Error messages are drawn in firebrick; normal ones use the dark gray set in the
            // layout.
            _lblHint.Text = message ?? string.Empty;
            _lblHint.ForeColor = isError ? Color.Firebrick : Color.FromArgb(40, 40, 40);
        }

        /// <summary>
        /// Runs `action` on the UI thread, and not at all once the form is disposed. From another
        /// thread it is posted with `BeginInvoke`. Any exception from `BeginInvoke`, such as when
        /// the window handle is gone, is ignored and the action is not run.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                try { BeginInvoke(action); } catch { }
                return;
            }

            action();
        }
    }
}
