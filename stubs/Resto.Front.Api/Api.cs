// Part of the iikoFront stand-in: the Resto.Front.Api services, notifications, attributes and exceptions a plug-in sees.

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable { }
    public interface ILicensingService { }
    public interface IReceiptPrinter { }
    public interface IPluginIntegrationService { string GetConfigsDirectoryPath(); }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message, Exception exception = null);
        void Error(string message, Exception exception = null);
    }

    // What the front hands to its plug-ins; set by InMemory.Front.Create.
    public static class PluginContext
    {
        public static ILog Log { get; internal set; }
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static IPluginIntegrationService Integration { get; internal set; }
        public static IServiceProvider Services { get; internal set; }
    }

    public interface IOperationService
    {
        ITerminal GetHostTerminal();
        ITerminalsGroup GetHostTerminalsGroup();
        IRestaurant GetHostRestaurant();
        ITerminalSettings GetHostTerminalSettings();
        IReadOnlyList<ICafeSession> GetCafeSessions();
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        ICredentials AuthenticateByPin(string pin);
        void AddErrorMessage(string message, string sender, TimeSpan? timeout = null);
        void AddWarningMessage(string message, string sender, TimeSpan? timeout = null);
        void AddNotificationMessage(string message, string sender, TimeSpan? timeout = null);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeDeliveryOrders = true);
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        IClient GetClientById(Guid clientId);
        IClient TryGetClientById(Guid clientId);
        IClient TryGetClientByPhone(ICredentials credentials, string phone);
        void AddClientToOrder(ICredentials credentials, IOrder order, IClient client);
        bool TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> editor);
        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession editSession);
        void PrintOrderItems(ICredentials credentials, IOrder order, IReadOnlyList<IOrderCookingItem> items);
        void PrintBillCheque(ICredentials credentials, IOrder order, PrinterSelectionMode printerSelectionMode);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
    }

    public interface INotificationService
    {
        Notification<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        Notification<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill { get; }
        ResultNotification<Guid, BillCheque> BillChequePrinting { get; }
        Notification<(IOrder order, Guid[] splittedByOrder, IUser user)> OrderSplittedByCashRegisters { get; }
        Notification<(IOrder order, IUser user)> OrderStorned { get; }
        Notification<(IOrder order, IUser user)> BeforeDeleteOrder { get; }
        Notification<(IOrder order, IPointOfSale pointOfSale, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
        Notification<(IReceiptPrinter printer, IViewManager vm)> CafeSessionOpening { get; }
    }

    // A front event whose handlers each answer (e.g. a bill cheque addition per order id); what one throws is logged.
    public class ResultNotification<TArg, TResult>
    {
        private readonly List<Func<TArg, TResult>> handlers = new();
        private readonly ILog log;
        internal ResultNotification(ILog log) { this.log = log; }

        public IDisposable Subscribe(Func<TArg, TResult> handler)
        {
            lock (handlers) handlers.Add(handler);
            return new Disposer(() => { lock (handlers) handlers.Remove(handler); });
        }

        internal List<TResult> Invoke(TArg arg)
        {
            Func<TArg, TResult>[] all;
            lock (handlers) all = handlers.ToArray();
            var results = new List<TResult>();
            foreach (var h in all)
                try { results.Add(h(arg)); }
                catch (Exception e) { log.Error($"A plug-in's {typeof(TArg).Name} handler failed: {e.Message}", e); }
            return results;
        }
    }

    // A front event: subscribers are called in turn; what one throws is logged.
    public sealed class Notification<T> : ResultNotification<T, bool>, IObservable<T>
    {
        internal Notification(ILog log) : base(log) { }
        public IDisposable Subscribe(IObserver<T> observer) => Subscribe(v => { observer.OnNext(v); return true; });
        internal void Raise(T value) => Invoke(value);
    }

    internal sealed class Disposer : IDisposable
    {
        private Action action;
        public Disposer(Action action) { this.action = action; }
        public void Dispose() => System.Threading.Interlocked.Exchange(ref action, null)?.Invoke();
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { ModuleId = moduleId; }
        public int ModuleId { get; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute { }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(Guid id, Type type) : base($"{type.Name} {id} not found.") { }
    }
    public class EntityAlreadyInUseException : Exception { public EntityAlreadyInUseException(string message) : base(message) { } }
    public class LicenseRestrictionException : Exception { public LicenseRestrictionException(string message) : base(message) { } }
    public class AuthenticationException : Exception { public AuthenticationException(string message) : base(message) { } }
}

namespace Resto.Front.Api.Editors.Exceptions
{
    public class EntityModifiedException : Exception { public EntityModifiedException(string message) : base(message) { } }
}

namespace Resto.Front.Api.Editors
{
    public interface ISubmittedEntities { }

    public interface IEditSession
    {
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order);
        void AddPaymentItem(decimal sum, IikoCard51PaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        // Asks for a pin; returns the user who has the permission, or null.
        IUser ShowCheckPermissionPopup(string permissionCode, bool showCancelButton);
    }
}

namespace Resto.Front.Api.UICustomization
{
    // A button a plug-in added to the front's plug-ins menu.
    public sealed class PluginMenuButton
    {
        internal PluginMenuButton(string caption, Action<(UI.IViewManager, IReceiptPrinter)> callback) { Caption = caption; Callback = callback; }
        public string Caption { get; }
        internal Action<(UI.IViewManager, IReceiptPrinter)> Callback { get; }
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }
}

namespace Resto.Front.Api.Devices
{
    public interface IChequeTaskProcessor
    {
        BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
        void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager);
    }
}
