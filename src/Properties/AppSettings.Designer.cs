namespace LormeDor.Plugin.Front.UDS.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.9.0.0")]
    internal sealed partial class AppSettings : global::System.Configuration.ApplicationSettingsBase {
        
        private static AppSettings defaultInstance = ((AppSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new AppSettings())));

        public static AppSettings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool CallUiByBillInReguralOrder {
            get {
                return ((bool)(this["CallUiByBillInReguralOrder"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool WriteOffPointsByPhone {
            get {
                return ((bool)(this["WriteOffPointsByPhone"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00000000-0000-0000-0000-000000000000")]
        public global::System.Guid FlexibleDiscountId {
            get {
                return ((global::System.Guid)(this["FlexibleDiscountId"]));
            }
        }

        /// <summary>
        /// Печатать чек с информацией по гостям без карты лояльности
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool PrintVoucherForNonUdsClients {
            get {
                return ((bool)(this["PrintVoucherForNonUdsClients"]));
            }
        }

        /// <summary>
        /// Печатать чек с информацией по скидке IIKO
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool PrintVoucherWithIikoDiscount {
            get {
                return ((bool)(this["PrintVoucherWithIikoDiscount"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool SendClosedWithoutBonusDeliveryOrderData {
            get {
                return ((bool)(this["SendClosedWithoutBonusDeliveryOrderData"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool IsProductSendingTurnedOn {
            get {
                return ((bool)(this["IsProductSendingTurnedOn"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public string ProductsSendingTimerInMinutes {
            get {
                return ((string)(this["ProductsSendingTimerInMinutes"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(@"<?xml version=""1.0"" encoding=""utf-16""?>
<ArrayOfString xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <string>00000000-0000-0000-0000-000000000000</string>
  <string>00000000-0000-0000-0000-000000000000</string>
</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection SkipProductsGroups {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["SkipProductsGroups"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool BarcodeSearchEnabled {
            get {
                return ((bool)(this["BarcodeSearchEnabled"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool WriteOffBonusesRounding {
            get {
                return ((bool)(this["WriteOffBonusesRounding"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("15")]
        public int CheckDeliveryOrdersFromUds {
            get {
                return ((int)(this["CheckDeliveryOrdersFromUds"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00000000-0000-0000-0000-000000000000")]
        public global::System.Guid CustomPaymentTypeId {
            get {
                return ((global::System.Guid)(this["CustomPaymentTypeId"]));
            }
        }

        /// <summary>
        /// Номер типа оплаты в облако
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00000000-0000-0000-0000-000000000000")]
        public global::System.Guid CloudPaymentTypeId {
            get {
                return ((global::System.Guid)(this["CloudPaymentTypeId"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00000000-0000-0000-0000-000000000000")]
        public global::System.Guid DeliveryCostProduct {
            get {
                return ((global::System.Guid)(this["DeliveryCostProduct"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00000000-0000-0000-0000-000000000000, 00000000-0000-0000-0000-000000000000")]
        public string NomenclatureGropsIdToUpload {
            get {
                return ((string)(this["NomenclatureGropsIdToUpload"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("123456")]
        public long BranchId {
            get {
                return ((long)(this["BranchId"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool IsTerminalWorksWithDelivery {
            get {
                return ((bool)(this["IsTerminalWorksWithDelivery"]));
            }
        }

        /// <summary>
        /// Использовать ли логику доставок UDS (true) или ресторана (false)
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseUDSDelivery {
            get {
                return ((bool)(this["UseUDSDelivery"]));
            }
        }
    }
}
