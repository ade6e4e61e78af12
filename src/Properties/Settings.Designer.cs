namespace Resto.Front.Api.SBPPlugin.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.12.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("IIKO")]
        public string terminalId
        {
            get
            {
                return ((string)(this["terminalId"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("MERCHANT_ID")]
        public string merchantId
        {
            get
            {
                return ((string)(this["merchantId"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("ACCOUNT_NUMBER")]
        public string account
        {
            get
            {
                return ((string)(this["account"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("RUB")]
        public string currency
        {
            get
            {
                return ((string)(this["currency"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("USER_LOGIN")]
        public string xUserLogin
        {
            get
            {
                return ((string)(this["xUserLogin"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("C:\\Program Files\\iiko\\iikoRMS\\Front.Net\\Plugins\\Resto.Front.Api.SBPPlugin\\certificate.crt")]
        public string certificate
        {
            get
            {
                return ((string)(this["certificate"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("https://203.0.113.10:7603")]
        public string server
        {
            get
            {
                return ((string)(this["server"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("C:\\Program Files\\iiko\\iikoRMS\\Front.Net\\Plugins\\Resto.Front.Api.SBPPlugin\\private.key")]
        public string certificate_key
        {
            get
            {
                return ((string)(this["certificate_key"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("00:00:05")]
        public global::System.TimeSpan interval
        {
            get
            {
                return ((global::System.TimeSpan)(this["interval"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool print_on_receipt_printer
        {
            get
            {
                return ((bool)(this["print_on_receipt_printer"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("True")]
        public bool print_on_precheque
        {
            get
            {
                return ((bool)(this["print_on_precheque"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int qr_display_type
        {
            get
            {
                return ((int)(this["qr_display_type"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("")]
        public string qr_display_com
        {
            get
            {
                return ((string)(this["qr_display_com"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("SampleQR")]
        public string customer_qr_type
        {
            get
            {
                return ((string)(this["customer_qr_type"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("http://localhost:9150")]
        public string customer_qr_url
        {
            get
            {
                return ((string)(this["customer_qr_url"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("C:\\Program Files\\iiko\\iikoRMS\\Front.Net\\Plugins\\Resto.Front.Api.SBPPlugin\\ca.pem")]
        public string certificate_ca
        {
            get
            {
                return ((string)(this["certificate_ca"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool use_cash_links
        {
            get
            {
                return ((bool)(this["use_cash_links"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n  <string>Для оплаты</string>\r\n  <string>просканируйте QR-код</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection qr_text
        {
            get
            {
                return ((global::System.Collections.Specialized.StringCollection)(this["qr_text"]));
            }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("-1")]
        public int default_cash_link
        {
            get
            {
                return ((int)(this["default_cash_link"]));
            }
            set
            {
                this["default_cash_link"] = value;
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("C:\\Program Files\\iiko\\iikoRMS\\Front.Net\\Plugins\\Resto.Front.Api.SBPPlugin\\digitalSignatureKey.pem")]
        public string digital_signature_key
        {
            get
            {
                return ((string)(this["digital_signature_key"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("MID:{mid} DATE:{date} OPER:PAY Оплата заказа {order_number}")]
        public string payment_purpose
        {
            get
            {
                return ((string)(this["payment_purpose"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("True")]
        public bool print_sbp_report
        {
            get
            {
                return ((bool)(this["print_sbp_report"]));
            }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public global::System.DateTime session_open_date
        {
            get
            {
                return ((global::System.DateTime)(this["session_open_date"]));
            }
            set
            {
                this["session_open_date"] = value;
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("MID:{mid} DATE:{date} OPER:REF Возврат заказа {order_number}")]
        public string refund_purpose
        {
            get
            {
                return ((string)(this["refund_purpose"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool hideAdvertise
        {
            get
            {
                return ((bool)(this["hideAdvertise"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool fz_54
        {
            get
            {
                return ((bool)(this["fz_54"]));
            }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValue("00000000")]
        public string default_pin
        {
            get
            {
                return ((string)(this["default_pin"]));
            }
            set
            {
                this["default_pin"] = value;
            }
        }
    }
}
