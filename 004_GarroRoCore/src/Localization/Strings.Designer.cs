namespace GarroRo.Core.Localization {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс был автоматически создан средством StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        /// <summary>
        ///   Возврат кэшированного экземпляра ResourceManager, использующегося этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GarroRo.Core.Localization.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string AboutBasedOn {
            get {
                return ResourceManager.GetString("AboutBasedOn", resourceCulture);
            }
        }
        
        public static string AboutClose {
            get {
                return ResourceManager.GetString("AboutClose", resourceCulture);
            }
        }
        
        public static string AboutDocumentMissing {
            get {
                return ResourceManager.GetString("AboutDocumentMissing", resourceCulture);
            }
        }
        
        public static string AboutGpl {
            get {
                return ResourceManager.GetString("AboutGpl", resourceCulture);
            }
        }
        
        public static string AboutLicense {
            get {
                return ResourceManager.GetString("AboutLicense", resourceCulture);
            }
        }
        
        public static string AboutSource {
            get {
                return ResourceManager.GetString("AboutSource", resourceCulture);
            }
        }
        
        public static string AboutTitle {
            get {
                return ResourceManager.GetString("AboutTitle", resourceCulture);
            }
        }
        
        public static string AboutVersion {
            get {
                return ResourceManager.GetString("AboutVersion", resourceCulture);
            }
        }
        
        public static string ActionBuy {
            get {
                return ResourceManager.GetString("ActionBuy", resourceCulture);
            }
        }
        
        public static string ActionDevices {
            get {
                return ResourceManager.GetString("ActionDevices", resourceCulture);
            }
        }
        
        public static string ActionSupport {
            get {
                return ResourceManager.GetString("ActionSupport", resourceCulture);
            }
        }
        
        public static string ActionTopUp {
            get {
                return ResourceManager.GetString("ActionTopUp", resourceCulture);
            }
        }
        
        public static string AppVersionFormat {
            get {
                return ResourceManager.GetString("AppVersionFormat", resourceCulture);
            }
        }
        
        public static string AutoMeasuring {
            get {
                return ResourceManager.GetString("AutoMeasuring", resourceCulture);
            }
        }
        
        public static string AutoNoServers {
            get {
                return ResourceManager.GetString("AutoNoServers", resourceCulture);
            }
        }
        
        public static string AutoSidebarHint {
            get {
                return ResourceManager.GetString("AutoSidebarHint", resourceCulture);
            }
        }
        
        public static string AutoSwitched {
            get {
                return ResourceManager.GetString("AutoSwitched", resourceCulture);
            }
        }
        
        public static string AutoTitle {
            get {
                return ResourceManager.GetString("AutoTitle", resourceCulture);
            }
        }
        
        public static string AutoWillPick {
            get {
                return ResourceManager.GetString("AutoWillPick", resourceCulture);
            }
        }
        
        public static string BalanceAmount {
            get {
                return ResourceManager.GetString("BalanceAmount", resourceCulture);
            }
        }
        
        public static string BalanceAmountInvalid {
            get {
                return ResourceManager.GetString("BalanceAmountInvalid", resourceCulture);
            }
        }
        
        public static string BalanceCheck {
            get {
                return ResourceManager.GetString("BalanceCheck", resourceCulture);
            }
        }
        
        public static string BalanceConfirm {
            get {
                return ResourceManager.GetString("BalanceConfirm", resourceCulture);
            }
        }
        
        public static string BalanceConfirmYes {
            get {
                return ResourceManager.GetString("BalanceConfirmYes", resourceCulture);
            }
        }
        
        public static string BalanceCreateInvoice {
            get {
                return ResourceManager.GetString("BalanceCreateInvoice", resourceCulture);
            }
        }
        
        public static string BalanceCurrent {
            get {
                return ResourceManager.GetString("BalanceCurrent", resourceCulture);
            }
        }
        
        public static string BalanceHistoryEmpty {
            get {
                return ResourceManager.GetString("BalanceHistoryEmpty", resourceCulture);
            }
        }
        
        public static string BalanceHistoryTitle {
            get {
                return ResourceManager.GetString("BalanceHistoryTitle", resourceCulture);
            }
        }
        
        public static string BalanceInvoiceOpened {
            get {
                return ResourceManager.GetString("BalanceInvoiceOpened", resourceCulture);
            }
        }
        
        public static string BalanceInvoiceRejected {
            get {
                return ResourceManager.GetString("BalanceInvoiceRejected", resourceCulture);
            }
        }
        
        public static string BalanceInvoiceUnknown {
            get {
                return ResourceManager.GetString("BalanceInvoiceUnknown", resourceCulture);
            }
        }
        
        public static string BalanceLimits {
            get {
                return ResourceManager.GetString("BalanceLimits", resourceCulture);
            }
        }
        
        public static string BalanceLimitsViolated {
            get {
                return ResourceManager.GetString("BalanceLimitsViolated", resourceCulture);
            }
        }
        
        public static string BalanceLoadError {
            get {
                return ResourceManager.GetString("BalanceLoadError", resourceCulture);
            }
        }
        
        public static string BalanceLoading {
            get {
                return ResourceManager.GetString("BalanceLoading", resourceCulture);
            }
        }
        
        public static string BalanceMethod {
            get {
                return ResourceManager.GetString("BalanceMethod", resourceCulture);
            }
        }
        
        public static string BalanceNoCheckout {
            get {
                return ResourceManager.GetString("BalanceNoCheckout", resourceCulture);
            }
        }
        
        public static string BalanceNotPaidYet {
            get {
                return ResourceManager.GetString("BalanceNotPaidYet", resourceCulture);
            }
        }
        
        public static string BalancePaid {
            get {
                return ResourceManager.GetString("BalancePaid", resourceCulture);
            }
        }
        
        public static string BalancePay {
            get {
                return ResourceManager.GetString("BalancePay", resourceCulture);
            }
        }
        
        public static string BalancePendingTitle {
            get {
                return ResourceManager.GetString("BalancePendingTitle", resourceCulture);
            }
        }
        
        public static string BalanceSignedOut {
            get {
                return ResourceManager.GetString("BalanceSignedOut", resourceCulture);
            }
        }
        
        public static string BalanceTopUpHint {
            get {
                return ResourceManager.GetString("BalanceTopUpHint", resourceCulture);
            }
        }
        
        public static string BalanceTopUpTitle {
            get {
                return ResourceManager.GetString("BalanceTopUpTitle", resourceCulture);
            }
        }
        
        public static string CabinetNotConfigured {
            get {
                return ResourceManager.GetString("CabinetNotConfigured", resourceCulture);
            }
        }
        
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        public static string CheckingLatency {
            get {
                return ResourceManager.GetString("CheckingLatency", resourceCulture);
            }
        }
        
        public static string CheckLatency {
            get {
                return ResourceManager.GetString("CheckLatency", resourceCulture);
            }
        }
        
        public static string ConnConnected {
            get {
                return ResourceManager.GetString("ConnConnected", resourceCulture);
            }
        }
        
        public static string ConnConnecting {
            get {
                return ResourceManager.GetString("ConnConnecting", resourceCulture);
            }
        }
        
        public static string ConnDisconnected {
            get {
                return ResourceManager.GetString("ConnDisconnected", resourceCulture);
            }
        }
        
        public static string Connect {
            get {
                return ResourceManager.GetString("Connect", resourceCulture);
            }
        }
        
        public static string ConnFailed {
            get {
                return ResourceManager.GetString("ConnFailed", resourceCulture);
            }
        }
        
        public static string ConnReconnecting {
            get {
                return ResourceManager.GetString("ConnReconnecting", resourceCulture);
            }
        }
        
        public static string ConnRestoring {
            get {
                return ResourceManager.GetString("ConnRestoring", resourceCulture);
            }
        }
        
        public static string ConnSwitching {
            get {
                return ResourceManager.GetString("ConnSwitching", resourceCulture);
            }
        }
        
        public static string CopyId {
            get {
                return ResourceManager.GetString("CopyId", resourceCulture);
            }
        }
        
        public static string DayFew {
            get {
                return ResourceManager.GetString("DayFew", resourceCulture);
            }
        }
        
        public static string DayMany {
            get {
                return ResourceManager.GetString("DayMany", resourceCulture);
            }
        }
        
        public static string DayOne {
            get {
                return ResourceManager.GetString("DayOne", resourceCulture);
            }
        }
        
        public static string DaysLeft {
            get {
                return ResourceManager.GetString("DaysLeft", resourceCulture);
            }
        }
        
        public static string Decrease {
            get {
                return ResourceManager.GetString("Decrease", resourceCulture);
            }
        }
        
        public static string DemoBadge {
            get {
                return ResourceManager.GetString("DemoBadge", resourceCulture);
            }
        }
        
        public static string DeviceDelete {
            get {
                return ResourceManager.GetString("DeviceDelete", resourceCulture);
            }
        }
        
        public static string DeviceDeleteConfirm {
            get {
                return ResourceManager.GetString("DeviceDeleteConfirm", resourceCulture);
            }
        }
        
        public static string DeviceDeleted {
            get {
                return ResourceManager.GetString("DeviceDeleted", resourceCulture);
            }
        }
        
        public static string DeviceDeleteFailed {
            get {
                return ResourceManager.GetString("DeviceDeleteFailed", resourceCulture);
            }
        }
        
        public static string DeviceDeleteThisConfirm {
            get {
                return ResourceManager.GetString("DeviceDeleteThisConfirm", resourceCulture);
            }
        }
        
        public static string DeviceDeleteYes {
            get {
                return ResourceManager.GetString("DeviceDeleteYes", resourceCulture);
            }
        }
        
        public static string DeviceFew {
            get {
                return ResourceManager.GetString("DeviceFew", resourceCulture);
            }
        }
        
        public static string DeviceLastSeen {
            get {
                return ResourceManager.GetString("DeviceLastSeen", resourceCulture);
            }
        }
        
        public static string DeviceMany {
            get {
                return ResourceManager.GetString("DeviceMany", resourceCulture);
            }
        }
        
        public static string DeviceOne {
            get {
                return ResourceManager.GetString("DeviceOne", resourceCulture);
            }
        }
        
        public static string Devices {
            get {
                return ResourceManager.GetString("Devices", resourceCulture);
            }
        }
        
        public static string DevicesBought {
            get {
                return ResourceManager.GetString("DevicesBought", resourceCulture);
            }
        }
        
        public static string DevicesBoughtReconciled {
            get {
                return ResourceManager.GetString("DevicesBoughtReconciled", resourceCulture);
            }
        }
        
        public static string DevicesBuy {
            get {
                return ResourceManager.GetString("DevicesBuy", resourceCulture);
            }
        }
        
        public static string DevicesBuyBusy {
            get {
                return ResourceManager.GetString("DevicesBuyBusy", resourceCulture);
            }
        }
        
        public static string DevicesBuyConfirm {
            get {
                return ResourceManager.GetString("DevicesBuyConfirm", resourceCulture);
            }
        }
        
        public static string DevicesBuyConfirmYes {
            get {
                return ResourceManager.GetString("DevicesBuyConfirmYes", resourceCulture);
            }
        }
        
        public static string DevicesBuyHint {
            get {
                return ResourceManager.GetString("DevicesBuyHint", resourceCulture);
            }
        }
        
        public static string DevicesBuyInsufficient {
            get {
                return ResourceManager.GetString("DevicesBuyInsufficient", resourceCulture);
            }
        }
        
        public static string DevicesBuyPriceChanged {
            get {
                return ResourceManager.GetString("DevicesBuyPriceChanged", resourceCulture);
            }
        }
        
        public static string DevicesBuyProcessing {
            get {
                return ResourceManager.GetString("DevicesBuyProcessing", resourceCulture);
            }
        }
        
        public static string DevicesBuyRejected {
            get {
                return ResourceManager.GetString("DevicesBuyRejected", resourceCulture);
            }
        }
        
        public static string DevicesBuyTitle {
            get {
                return ResourceManager.GetString("DevicesBuyTitle", resourceCulture);
            }
        }
        
        public static string DevicesBuyUnavailable {
            get {
                return ResourceManager.GetString("DevicesBuyUnavailable", resourceCulture);
            }
        }
        
        public static string DevicesBuyUnknown {
            get {
                return ResourceManager.GetString("DevicesBuyUnknown", resourceCulture);
            }
        }
        
        public static string DevicesEmpty {
            get {
                return ResourceManager.GetString("DevicesEmpty", resourceCulture);
            }
        }
        
        public static string DevicesListTitle {
            get {
                return ResourceManager.GetString("DevicesListTitle", resourceCulture);
            }
        }
        
        public static string DevicesLoadError {
            get {
                return ResourceManager.GetString("DevicesLoadError", resourceCulture);
            }
        }
        
        public static string DevicesLoading {
            get {
                return ResourceManager.GetString("DevicesLoading", resourceCulture);
            }
        }
        
        public static string DevicesNoSubscription {
            get {
                return ResourceManager.GetString("DevicesNoSubscription", resourceCulture);
            }
        }
        
        public static string DevicesNotConfigured {
            get {
                return ResourceManager.GetString("DevicesNotConfigured", resourceCulture);
            }
        }
        
        public static string DevicesQuote {
            get {
                return ResourceManager.GetString("DevicesQuote", resourceCulture);
            }
        }
        
        public static string DevicesQuoteDiscount {
            get {
                return ResourceManager.GetString("DevicesQuoteDiscount", resourceCulture);
            }
        }
        
        public static string DevicesQuoteError {
            get {
                return ResourceManager.GetString("DevicesQuoteError", resourceCulture);
            }
        }
        
        public static string DevicesQuoteLoading {
            get {
                return ResourceManager.GetString("DevicesQuoteLoading", resourceCulture);
            }
        }
        
        public static string DevicesRefresh {
            get {
                return ResourceManager.GetString("DevicesRefresh", resourceCulture);
            }
        }
        
        public static string DevicesSignedOut {
            get {
                return ResourceManager.GetString("DevicesSignedOut", resourceCulture);
            }
        }
        
        public static string DevicesTitle {
            get {
                return ResourceManager.GetString("DevicesTitle", resourceCulture);
            }
        }
        
        public static string DevicesTopUp {
            get {
                return ResourceManager.GetString("DevicesTopUp", resourceCulture);
            }
        }
        
        public static string DevicesUsage {
            get {
                return ResourceManager.GetString("DevicesUsage", resourceCulture);
            }
        }
        
        public static string DevicesUsageUnlimited {
            get {
                return ResourceManager.GetString("DevicesUsageUnlimited", resourceCulture);
            }
        }
        
        public static string DeviceThisComputer {
            get {
                return ResourceManager.GetString("DeviceThisComputer", resourceCulture);
            }
        }
        
        public static string DeviceUnnamed {
            get {
                return ResourceManager.GetString("DeviceUnnamed", resourceCulture);
            }
        }
        
        public static string Disconnect {
            get {
                return ResourceManager.GetString("Disconnect", resourceCulture);
            }
        }
        
        public static string EngineConnectionLost {
            get {
                return ResourceManager.GetString("EngineConnectionLost", resourceCulture);
            }
        }
        
        public static string EngineCoreSaid {
            get {
                return ResourceManager.GetString("EngineCoreSaid", resourceCulture);
            }
        }
        
        public static string EngineInvalidProfile {
            get {
                return ResourceManager.GetString("EngineInvalidProfile", resourceCulture);
            }
        }
        
        public static string EngineNoListener {
            get {
                return ResourceManager.GetString("EngineNoListener", resourceCulture);
            }
        }
        
        public static string EngineNotWritable {
            get {
                return ResourceManager.GetString("EngineNotWritable", resourceCulture);
            }
        }
        
        public static string EngineServerGone {
            get {
                return ResourceManager.GetString("EngineServerGone", resourceCulture);
            }
        }
        
        public static string EngineServerNotResponding {
            get {
                return ResourceManager.GetString("EngineServerNotResponding", resourceCulture);
            }
        }
        
        public static string EngineStartFailed {
            get {
                return ResourceManager.GetString("EngineStartFailed", resourceCulture);
            }
        }
        
        public static string EngineTunnelCheckFailed {
            get {
                return ResourceManager.GetString("EngineTunnelCheckFailed", resourceCulture);
            }
        }
        
        public static string EngineUnavailable {
            get {
                return ResourceManager.GetString("EngineUnavailable", resourceCulture);
            }
        }
        
        public static string EngineUnsupportedProtocol {
            get {
                return ResourceManager.GetString("EngineUnsupportedProtocol", resourceCulture);
            }
        }
        
        public static string GreetingAnonymous {
            get {
                return ResourceManager.GetString("GreetingAnonymous", resourceCulture);
            }
        }
        
        public static string GreetingWithName {
            get {
                return ResourceManager.GetString("GreetingWithName", resourceCulture);
            }
        }
        
        public static string Guest {
            get {
                return ResourceManager.GetString("Guest", resourceCulture);
            }
        }
        
        public static string IdFormat {
            get {
                return ResourceManager.GetString("IdFormat", resourceCulture);
            }
        }
        
        public static string Increase {
            get {
                return ResourceManager.GetString("Increase", resourceCulture);
            }
        }
        
        public static string KillSwitchFailed {
            get {
                return ResourceManager.GetString("KillSwitchFailed", resourceCulture);
            }
        }
        
        public static string KillSwitchReleaseFailed {
            get {
                return ResourceManager.GetString("KillSwitchReleaseFailed", resourceCulture);
            }
        }
        
        public static string LatencyFormat {
            get {
                return ResourceManager.GetString("LatencyFormat", resourceCulture);
            }
        }
        
        public static string LessThanDay {
            get {
                return ResourceManager.GetString("LessThanDay", resourceCulture);
            }
        }
        
        public static string LoginCancel {
            get {
                return ResourceManager.GetString("LoginCancel", resourceCulture);
            }
        }
        
        public static string LoginDenied {
            get {
                return ResourceManager.GetString("LoginDenied", resourceCulture);
            }
        }
        
        public static string LoginDisconnect {
            get {
                return ResourceManager.GetString("LoginDisconnect", resourceCulture);
            }
        }
        
        public static string LoginExpired {
            get {
                return ResourceManager.GetString("LoginExpired", resourceCulture);
            }
        }
        
        public static string LoginFeatureAuto {
            get {
                return ResourceManager.GetString("LoginFeatureAuto", resourceCulture);
            }
        }
        
        public static string LoginFeatureProtection {
            get {
                return ResourceManager.GetString("LoginFeatureProtection", resourceCulture);
            }
        }
        
        public static string LoginFeatureServers {
            get {
                return ResourceManager.GetString("LoginFeatureServers", resourceCulture);
            }
        }
        
        public static string LoginLinkExpired {
            get {
                return ResourceManager.GetString("LoginLinkExpired", resourceCulture);
            }
        }
        
        public static string LoginPending {
            get {
                return ResourceManager.GetString("LoginPending", resourceCulture);
            }
        }
        
        public static string LoginPendingHint {
            get {
                return ResourceManager.GetString("LoginPendingHint", resourceCulture);
            }
        }
        
        public static string LoginPendingTitle {
            get {
                return ResourceManager.GetString("LoginPendingTitle", resourceCulture);
            }
        }
        
        public static string LoginReopen {
            get {
                return ResourceManager.GetString("LoginReopen", resourceCulture);
            }
        }
        
        public static string LoginRetry {
            get {
                return ResourceManager.GetString("LoginRetry", resourceCulture);
            }
        }
        
        public static string LoginStartFailed {
            get {
                return ResourceManager.GetString("LoginStartFailed", resourceCulture);
            }
        }
        
        public static string LoginSubtitle {
            get {
                return ResourceManager.GetString("LoginSubtitle", resourceCulture);
            }
        }
        
        public static string LoginVpnStillOn {
            get {
                return ResourceManager.GetString("LoginVpnStillOn", resourceCulture);
            }
        }
        
        public static string LoginWelcome {
            get {
                return ResourceManager.GetString("LoginWelcome", resourceCulture);
            }
        }
        
        public static string MonthsShort {
            get {
                return ResourceManager.GetString("MonthsShort", resourceCulture);
            }
        }
        
        public static string NavBalance {
            get {
                return ResourceManager.GetString("NavBalance", resourceCulture);
            }
        }
        
        public static string NavDevices {
            get {
                return ResourceManager.GetString("NavDevices", resourceCulture);
            }
        }
        
        public static string NavHome {
            get {
                return ResourceManager.GetString("NavHome", resourceCulture);
            }
        }
        
        public static string NavServers {
            get {
                return ResourceManager.GetString("NavServers", resourceCulture);
            }
        }
        
        public static string NavSettings {
            get {
                return ResourceManager.GetString("NavSettings", resourceCulture);
            }
        }
        
        public static string NavStore {
            get {
                return ResourceManager.GetString("NavStore", resourceCulture);
            }
        }
        
        public static string NavSubscription {
            get {
                return ResourceManager.GetString("NavSubscription", resourceCulture);
            }
        }
        
        public static string NoLocation {
            get {
                return ResourceManager.GetString("NoLocation", resourceCulture);
            }
        }
        
        public static string NoServerSelected {
            get {
                return ResourceManager.GetString("NoServerSelected", resourceCulture);
            }
        }
        
        public static string NotConfiguredHint {
            get {
                return ResourceManager.GetString("NotConfiguredHint", resourceCulture);
            }
        }
        
        public static string NotSignedIn {
            get {
                return ResourceManager.GetString("NotSignedIn", resourceCulture);
            }
        }
        
        public static string OpenCabinet {
            get {
                return ResourceManager.GetString("OpenCabinet", resourceCulture);
            }
        }
        
        public static string PageInDevelopment {
            get {
                return ResourceManager.GetString("PageInDevelopment", resourceCulture);
            }
        }
        
        public static string PagePlannedFormat {
            get {
                return ResourceManager.GetString("PagePlannedFormat", resourceCulture);
            }
        }
        
        public static string PingHint {
            get {
                return ResourceManager.GetString("PingHint", resourceCulture);
            }
        }
        
        public static string PingIcmp {
            get {
                return ResourceManager.GetString("PingIcmp", resourceCulture);
            }
        }
        
        public static string PingIcmpHint {
            get {
                return ResourceManager.GetString("PingIcmpHint", resourceCulture);
            }
        }
        
        public static string PingProxyGet {
            get {
                return ResourceManager.GetString("PingProxyGet", resourceCulture);
            }
        }
        
        public static string PingProxyGetHint {
            get {
                return ResourceManager.GetString("PingProxyGetHint", resourceCulture);
            }
        }
        
        public static string PingProxyHead {
            get {
                return ResourceManager.GetString("PingProxyHead", resourceCulture);
            }
        }
        
        public static string PingProxyHeadHint {
            get {
                return ResourceManager.GetString("PingProxyHeadHint", resourceCulture);
            }
        }
        
        public static string PingTcp {
            get {
                return ResourceManager.GetString("PingTcp", resourceCulture);
            }
        }
        
        public static string PingTcpHint {
            get {
                return ResourceManager.GetString("PingTcpHint", resourceCulture);
            }
        }
        
        public static string PingTitle {
            get {
                return ResourceManager.GetString("PingTitle", resourceCulture);
            }
        }
        
        public static string PlanDefault {
            get {
                return ResourceManager.GetString("PlanDefault", resourceCulture);
            }
        }
        
        public static string PlanTrial {
            get {
                return ResourceManager.GetString("PlanTrial", resourceCulture);
            }
        }
        
        public static string QuickActionsTitle {
            get {
                return ResourceManager.GetString("QuickActionsTitle", resourceCulture);
            }
        }
        
        public static string Renew {
            get {
                return ResourceManager.GetString("Renew", resourceCulture);
            }
        }
        
        public static string RublesFormat {
            get {
                return ResourceManager.GetString("RublesFormat", resourceCulture);
            }
        }
        
        public static string RuDirectTitle {
            get {
                return ResourceManager.GetString("RuDirectTitle", resourceCulture);
            }
        }
        
        public static string ServersCryptoOnly {
            get {
                return ResourceManager.GetString("ServersCryptoOnly", resourceCulture);
            }
        }
        
        public static string ServerSearchWatermark {
            get {
                return ResourceManager.GetString("ServerSearchWatermark", resourceCulture);
            }
        }
        
        public static string ServersEmpty {
            get {
                return ResourceManager.GetString("ServersEmpty", resourceCulture);
            }
        }
        
        public static string ServersEmptyResponse {
            get {
                return ResourceManager.GetString("ServersEmptyResponse", resourceCulture);
            }
        }
        
        public static string ServersEmptySignedOut {
            get {
                return ResourceManager.GetString("ServersEmptySignedOut", resourceCulture);
            }
        }
        
        public static string ServersError {
            get {
                return ResourceManager.GetString("ServersError", resourceCulture);
            }
        }
        
        public static string ServersInsecureLink {
            get {
                return ResourceManager.GetString("ServersInsecureLink", resourceCulture);
            }
        }
        
        public static string ServersLinkHidden {
            get {
                return ResourceManager.GetString("ServersLinkHidden", resourceCulture);
            }
        }
        
        public static string ServersLoading {
            get {
                return ResourceManager.GetString("ServersLoading", resourceCulture);
            }
        }
        
        public static string ServersNetworkError {
            get {
                return ResourceManager.GetString("ServersNetworkError", resourceCulture);
            }
        }
        
        public static string ServersNoMatches {
            get {
                return ResourceManager.GetString("ServersNoMatches", resourceCulture);
            }
        }
        
        public static string ServersNoSubscription {
            get {
                return ResourceManager.GetString("ServersNoSubscription", resourceCulture);
            }
        }
        
        public static string ServersNotImplemented {
            get {
                return ResourceManager.GetString("ServersNotImplemented", resourceCulture);
            }
        }
        
        public static string ServersPanelMessage {
            get {
                return ResourceManager.GetString("ServersPanelMessage", resourceCulture);
            }
        }
        
        public static string ServersTitle {
            get {
                return ResourceManager.GetString("ServersTitle", resourceCulture);
            }
        }
        
        public static string ServersUnsupportedFormat {
            get {
                return ResourceManager.GetString("ServersUnsupportedFormat", resourceCulture);
            }
        }
        
        public static string ServerUnavailable {
            get {
                return ResourceManager.GetString("ServerUnavailable", resourceCulture);
            }
        }
        
        public static string ServiceChecking {
            get {
                return ResourceManager.GetString("ServiceChecking", resourceCulture);
            }
        }
        
        public static string ServiceInstall {
            get {
                return ResourceManager.GetString("ServiceInstall", resourceCulture);
            }
        }
        
        public static string ServiceInstallFailed {
            get {
                return ResourceManager.GetString("ServiceInstallFailed", resourceCulture);
            }
        }
        
        public static string ServiceNoReply {
            get {
                return ResourceManager.GetString("ServiceNoReply", resourceCulture);
            }
        }
        
        public static string ServiceNotInstalled {
            get {
                return ResourceManager.GetString("ServiceNotInstalled", resourceCulture);
            }
        }
        
        public static string ServiceRunning {
            get {
                return ResourceManager.GetString("ServiceRunning", resourceCulture);
            }
        }
        
        public static string ServiceUnavailable {
            get {
                return ResourceManager.GetString("ServiceUnavailable", resourceCulture);
            }
        }
        
        public static string SessionExpired {
            get {
                return ResourceManager.GetString("SessionExpired", resourceCulture);
            }
        }
        
        public static string SettingsActionFailed {
            get {
                return ResourceManager.GetString("SettingsActionFailed", resourceCulture);
            }
        }
        
        public static string SettingsConnectionTitle {
            get {
                return ResourceManager.GetString("SettingsConnectionTitle", resourceCulture);
            }
        }
        
        public static string SettingsKillSwitchBlocking {
            get {
                return ResourceManager.GetString("SettingsKillSwitchBlocking", resourceCulture);
            }
        }
        
        public static string SettingsKillSwitchHint {
            get {
                return ResourceManager.GetString("SettingsKillSwitchHint", resourceCulture);
            }
        }
        
        public static string SettingsKillSwitchRelease {
            get {
                return ResourceManager.GetString("SettingsKillSwitchRelease", resourceCulture);
            }
        }
        
        public static string SettingsKillSwitchTitle {
            get {
                return ResourceManager.GetString("SettingsKillSwitchTitle", resourceCulture);
            }
        }
        
        public static string SettingsRuDirectHint {
            get {
                return ResourceManager.GetString("SettingsRuDirectHint", resourceCulture);
            }
        }
        
        public static string SettingsServiceTitle {
            get {
                return ResourceManager.GetString("SettingsServiceTitle", resourceCulture);
            }
        }
        
        public static string SettingsTunHint {
            get {
                return ResourceManager.GetString("SettingsTunHint", resourceCulture);
            }
        }
        
        public static string SettingsTunTitle {
            get {
                return ResourceManager.GetString("SettingsTunTitle", resourceCulture);
            }
        }
        
        public static string SidebarConnection {
            get {
                return ResourceManager.GetString("SidebarConnection", resourceCulture);
            }
        }
        
        public static string SignInPending {
            get {
                return ResourceManager.GetString("SignInPending", resourceCulture);
            }
        }
        
        public static string SignInTelegram {
            get {
                return ResourceManager.GetString("SignInTelegram", resourceCulture);
            }
        }
        
        public static string SignOut {
            get {
                return ResourceManager.GetString("SignOut", resourceCulture);
            }
        }
        
        public static string StartupLoading {
            get {
                return ResourceManager.GetString("StartupLoading", resourceCulture);
            }
        }
        
        public static string StatDownload {
            get {
                return ResourceManager.GetString("StatDownload", resourceCulture);
            }
        }
        
        public static string StatLatency {
            get {
                return ResourceManager.GetString("StatLatency", resourceCulture);
            }
        }
        
        public static string StatUpload {
            get {
                return ResourceManager.GetString("StatUpload", resourceCulture);
            }
        }
        
        public static string StatusInProgress {
            get {
                return ResourceManager.GetString("StatusInProgress", resourceCulture);
            }
        }
        
        public static string StatusNotProtected {
            get {
                return ResourceManager.GetString("StatusNotProtected", resourceCulture);
            }
        }
        
        public static string StatusProtected {
            get {
                return ResourceManager.GetString("StatusProtected", resourceCulture);
            }
        }
        
        public static string StoreBalance {
            get {
                return ResourceManager.GetString("StoreBalance", resourceCulture);
            }
        }
        
        public static string StoreBought {
            get {
                return ResourceManager.GetString("StoreBought", resourceCulture);
            }
        }
        
        public static string StoreBoughtReconciled {
            get {
                return ResourceManager.GetString("StoreBoughtReconciled", resourceCulture);
            }
        }
        
        public static string StoreBuy {
            get {
                return ResourceManager.GetString("StoreBuy", resourceCulture);
            }
        }
        
        public static string StoreBuyUnknown {
            get {
                return ResourceManager.GetString("StoreBuyUnknown", resourceCulture);
            }
        }
        
        public static string StoreClassicMode {
            get {
                return ResourceManager.GetString("StoreClassicMode", resourceCulture);
            }
        }
        
        public static string StoreConfirm {
            get {
                return ResourceManager.GetString("StoreConfirm", resourceCulture);
            }
        }
        
        public static string StoreConfirmDiscount {
            get {
                return ResourceManager.GetString("StoreConfirmDiscount", resourceCulture);
            }
        }
        
        public static string StoreCurrent {
            get {
                return ResourceManager.GetString("StoreCurrent", resourceCulture);
            }
        }
        
        public static string StoreDevices {
            get {
                return ResourceManager.GetString("StoreDevices", resourceCulture);
            }
        }
        
        public static string StoreDiscount {
            get {
                return ResourceManager.GetString("StoreDiscount", resourceCulture);
            }
        }
        
        public static string StoreEmpty {
            get {
                return ResourceManager.GetString("StoreEmpty", resourceCulture);
            }
        }
        
        public static string StoreHint {
            get {
                return ResourceManager.GetString("StoreHint", resourceCulture);
            }
        }
        
        public static string StoreHintDaily {
            get {
                return ResourceManager.GetString("StoreHintDaily", resourceCulture);
            }
        }
        
        public static string StoreHintRenew {
            get {
                return ResourceManager.GetString("StoreHintRenew", resourceCulture);
            }
        }
        
        public static string StoreHintSwitch {
            get {
                return ResourceManager.GetString("StoreHintSwitch", resourceCulture);
            }
        }
        
        public static string StoreHintUnavailable {
            get {
                return ResourceManager.GetString("StoreHintUnavailable", resourceCulture);
            }
        }
        
        public static string StoreInCabinet {
            get {
                return ResourceManager.GetString("StoreInCabinet", resourceCulture);
            }
        }
        
        public static string StoreLoadError {
            get {
                return ResourceManager.GetString("StoreLoadError", resourceCulture);
            }
        }
        
        public static string StoreLoading {
            get {
                return ResourceManager.GetString("StoreLoading", resourceCulture);
            }
        }
        
        public static string StorePay {
            get {
                return ResourceManager.GetString("StorePay", resourceCulture);
            }
        }
        
        public static string StorePerMonth {
            get {
                return ResourceManager.GetString("StorePerMonth", resourceCulture);
            }
        }
        
        public static string StorePopular {
            get {
                return ResourceManager.GetString("StorePopular", resourceCulture);
            }
        }
        
        public static string StoreQuoteUnavailable {
            get {
                return ResourceManager.GetString("StoreQuoteUnavailable", resourceCulture);
            }
        }
        
        public static string StoreRenew {
            get {
                return ResourceManager.GetString("StoreRenew", resourceCulture);
            }
        }
        
        public static string StoreServersCount {
            get {
                return ResourceManager.GetString("StoreServersCount", resourceCulture);
            }
        }
        
        public static string StoreSignedOut {
            get {
                return ResourceManager.GetString("StoreSignedOut", resourceCulture);
            }
        }
        
        public static string StoreTraffic {
            get {
                return ResourceManager.GetString("StoreTraffic", resourceCulture);
            }
        }
        
        public static string StoreUnavailable {
            get {
                return ResourceManager.GetString("StoreUnavailable", resourceCulture);
            }
        }
        
        public static string StoreUnlimitedTraffic {
            get {
                return ResourceManager.GetString("StoreUnlimitedTraffic", resourceCulture);
            }
        }
        
        public static string SubAbsent {
            get {
                return ResourceManager.GetString("SubAbsent", resourceCulture);
            }
        }
        
        public static string SubAbsentHint {
            get {
                return ResourceManager.GetString("SubAbsentHint", resourceCulture);
            }
        }
        
        public static string SubActive {
            get {
                return ResourceManager.GetString("SubActive", resourceCulture);
            }
        }
        
        public static string SubError {
            get {
                return ResourceManager.GetString("SubError", resourceCulture);
            }
        }
        
        public static string SubExpired {
            get {
                return ResourceManager.GetString("SubExpired", resourceCulture);
            }
        }
        
        public static string SubLoading {
            get {
                return ResourceManager.GetString("SubLoading", resourceCulture);
            }
        }
        
        public static string SubscriptionDevices {
            get {
                return ResourceManager.GetString("SubscriptionDevices", resourceCulture);
            }
        }
        
        public static string SubscriptionLoadError {
            get {
                return ResourceManager.GetString("SubscriptionLoadError", resourceCulture);
            }
        }
        
        public static string SubscriptionLoading {
            get {
                return ResourceManager.GetString("SubscriptionLoading", resourceCulture);
            }
        }
        
        public static string SubscriptionNoRenewal {
            get {
                return ResourceManager.GetString("SubscriptionNoRenewal", resourceCulture);
            }
        }
        
        public static string SubscriptionOtherPlan {
            get {
                return ResourceManager.GetString("SubscriptionOtherPlan", resourceCulture);
            }
        }
        
        public static string SubscriptionRenew {
            get {
                return ResourceManager.GetString("SubscriptionRenew", resourceCulture);
            }
        }
        
        public static string SubscriptionRenewConfirm {
            get {
                return ResourceManager.GetString("SubscriptionRenewConfirm", resourceCulture);
            }
        }
        
        public static string SubscriptionRenewConfirmYes {
            get {
                return ResourceManager.GetString("SubscriptionRenewConfirmYes", resourceCulture);
            }
        }
        
        public static string SubscriptionRenewed {
            get {
                return ResourceManager.GetString("SubscriptionRenewed", resourceCulture);
            }
        }
        
        public static string SubscriptionRenewedReconciled {
            get {
                return ResourceManager.GetString("SubscriptionRenewedReconciled", resourceCulture);
            }
        }
        
        public static string SubscriptionRenewHint {
            get {
                return ResourceManager.GetString("SubscriptionRenewHint", resourceCulture);
            }
        }
        
        public static string SubscriptionRenewTitle {
            get {
                return ResourceManager.GetString("SubscriptionRenewTitle", resourceCulture);
            }
        }
        
        public static string SubscriptionRenewUnknown {
            get {
                return ResourceManager.GetString("SubscriptionRenewUnknown", resourceCulture);
            }
        }
        
        public static string SubscriptionSignedOut {
            get {
                return ResourceManager.GetString("SubscriptionSignedOut", resourceCulture);
            }
        }
        
        public static string SubscriptionTitle {
            get {
                return ResourceManager.GetString("SubscriptionTitle", resourceCulture);
            }
        }
        
        public static string SubSignInHint {
            get {
                return ResourceManager.GetString("SubSignInHint", resourceCulture);
            }
        }
        
        public static string SubSuspended {
            get {
                return ResourceManager.GetString("SubSuspended", resourceCulture);
            }
        }
        
        public static string SubtitleNotConnected {
            get {
                return ResourceManager.GetString("SubtitleNotConnected", resourceCulture);
            }
        }
        
        public static string SubtitleProtected {
            get {
                return ResourceManager.GetString("SubtitleProtected", resourceCulture);
            }
        }
        
        public static string SubtitleSignIn {
            get {
                return ResourceManager.GetString("SubtitleSignIn", resourceCulture);
            }
        }
        
        public static string SubUnknown {
            get {
                return ResourceManager.GetString("SubUnknown", resourceCulture);
            }
        }
        
        public static string SupportNotConfigured {
            get {
                return ResourceManager.GetString("SupportNotConfigured", resourceCulture);
            }
        }
        
        public static string SupportUnavailable {
            get {
                return ResourceManager.GetString("SupportUnavailable", resourceCulture);
            }
        }
        
        public static string SyncedAt {
            get {
                return ResourceManager.GetString("SyncedAt", resourceCulture);
            }
        }
        
        public static string SyncFailed {
            get {
                return ResourceManager.GetString("SyncFailed", resourceCulture);
            }
        }
        
        public static string SyncNow {
            get {
                return ResourceManager.GetString("SyncNow", resourceCulture);
            }
        }
        
        public static string Traffic {
            get {
                return ResourceManager.GetString("Traffic", resourceCulture);
            }
        }
        
        public static string TrayExit {
            get {
                return ResourceManager.GetString("TrayExit", resourceCulture);
            }
        }
        
        public static string TrayOpen {
            get {
                return ResourceManager.GetString("TrayOpen", resourceCulture);
            }
        }
        
        public static string TrayTooltipFormat {
            get {
                return ResourceManager.GetString("TrayTooltipFormat", resourceCulture);
            }
        }
        
        public static string UnitB {
            get {
                return ResourceManager.GetString("UnitB", resourceCulture);
            }
        }
        
        public static string UnitGB {
            get {
                return ResourceManager.GetString("UnitGB", resourceCulture);
            }
        }
        
        public static string UnitKB {
            get {
                return ResourceManager.GetString("UnitKB", resourceCulture);
            }
        }
        
        public static string UnitMB {
            get {
                return ResourceManager.GetString("UnitMB", resourceCulture);
            }
        }
        
        public static string UnitTB {
            get {
                return ResourceManager.GetString("UnitTB", resourceCulture);
            }
        }
        
        public static string UpdateAutomatic {
            get {
                return ResourceManager.GetString("UpdateAutomatic", resourceCulture);
            }
        }
        
        public static string UpdateAvailable {
            get {
                return ResourceManager.GetString("UpdateAvailable", resourceCulture);
            }
        }
        
        public static string UpdateBlocked {
            get {
                return ResourceManager.GetString("UpdateBlocked", resourceCulture);
            }
        }
        
        public static string UpdateCancel {
            get {
                return ResourceManager.GetString("UpdateCancel", resourceCulture);
            }
        }
        
        public static string UpdateCancelled {
            get {
                return ResourceManager.GetString("UpdateCancelled", resourceCulture);
            }
        }
        
        public static string UpdateCheck {
            get {
                return ResourceManager.GetString("UpdateCheck", resourceCulture);
            }
        }
        
        public static string UpdateChecking {
            get {
                return ResourceManager.GetString("UpdateChecking", resourceCulture);
            }
        }
        
        public static string UpdateConsent {
            get {
                return ResourceManager.GetString("UpdateConsent", resourceCulture);
            }
        }
        
        public static string UpdateCurrent {
            get {
                return ResourceManager.GetString("UpdateCurrent", resourceCulture);
            }
        }
        
        public static string UpdateDisabled {
            get {
                return ResourceManager.GetString("UpdateDisabled", resourceCulture);
            }
        }
        
        public static string UpdateDownloading {
            get {
                return ResourceManager.GetString("UpdateDownloading", resourceCulture);
            }
        }
        
        public static string UpdateFailed {
            get {
                return ResourceManager.GetString("UpdateFailed", resourceCulture);
            }
        }
        
        public static string UpdateIdle {
            get {
                return ResourceManager.GetString("UpdateIdle", resourceCulture);
            }
        }
        
        public static string UpdateInstall {
            get {
                return ResourceManager.GetString("UpdateInstall", resourceCulture);
            }
        }
        
        public static string UpdateInstalling {
            get {
                return ResourceManager.GetString("UpdateInstalling", resourceCulture);
            }
        }
        
        public static string UpdateNotes {
            get {
                return ResourceManager.GetString("UpdateNotes", resourceCulture);
            }
        }
        
        public static string UpdatePreparing {
            get {
                return ResourceManager.GetString("UpdatePreparing", resourceCulture);
            }
        }
        
        public static string UpdaterClose {
            get {
                return ResourceManager.GetString("UpdaterClose", resourceCulture);
            }
        }
        
        public static string UpdaterComplete {
            get {
                return ResourceManager.GetString("UpdaterComplete", resourceCulture);
            }
        }
        
        public static string UpdaterFailed {
            get {
                return ResourceManager.GetString("UpdaterFailed", resourceCulture);
            }
        }
        
        public static string UpdaterHeading {
            get {
                return ResourceManager.GetString("UpdaterHeading", resourceCulture);
            }
        }
        
        public static string UpdaterInstall {
            get {
                return ResourceManager.GetString("UpdaterInstall", resourceCulture);
            }
        }
        
        public static string UpdaterReboot {
            get {
                return ResourceManager.GetString("UpdaterReboot", resourceCulture);
            }
        }
        
        public static string UpdaterRestart {
            get {
                return ResourceManager.GetString("UpdaterRestart", resourceCulture);
            }
        }
        
        public static string UpdaterRestored {
            get {
                return ResourceManager.GetString("UpdaterRestored", resourceCulture);
            }
        }
        
        public static string UpdaterRollback {
            get {
                return ResourceManager.GetString("UpdaterRollback", resourceCulture);
            }
        }
        
        public static string UpdateTitle {
            get {
                return ResourceManager.GetString("UpdateTitle", resourceCulture);
            }
        }
        
        public static string UpdateVerifying {
            get {
                return ResourceManager.GetString("UpdateVerifying", resourceCulture);
            }
        }
        
        public static string UserFallbackName {
            get {
                return ResourceManager.GetString("UserFallbackName", resourceCulture);
            }
        }
        
        public static string ValidUntil {
            get {
                return ResourceManager.GetString("ValidUntil", resourceCulture);
            }
        }
        
        public static string ValueMissing {
            get {
                return ResourceManager.GetString("ValueMissing", resourceCulture);
            }
        }
    }
}
