// Part of the iikoFront stand-in: the in-memory implementations of the services the front hands to plug-ins.

namespace Resto.Front.Api.InMemory;

// The front's operations. The screen one, handed with events, may change the order open on the
// cashier's screen (or being billed); the plain one (PluginContext.Operations) gets EntityAlreadyInUseException there.
public sealed class OperationService : IOperationService
{
    private readonly Front f;
    private readonly bool screen;
    internal OperationService(Front front, bool screen) { f = front; this.screen = screen; }

    public ITerminal GetHostTerminal() => f.Terminal;
    public ITerminalsGroup GetHostTerminalsGroup() => f.TerminalsGroup;
    public IRestaurant GetHostRestaurant() => f.Restaurant;
    public ITerminalSettings GetHostTerminalSettings() => f.Settings;
    public IReadOnlyList<ICafeSession> GetCafeSessions() => f.CafeSessions;
    public IReadOnlyList<IPaymentType> GetPaymentTypes() => f.PaymentTypes;
    public ICredentials AuthenticateByPin(string pin) =>
        f.Snap(f.users).FirstOrDefault(u => u.Pin == pin) is User u ? new Credentials { User = u } : throw new AuthenticationException("Wrong pin.");
    public void AddErrorMessage(string message, string sender, TimeSpan? timeout = null) => f.AddMessage("Error", message, sender, timeout);
    public void AddWarningMessage(string message, string sender, TimeSpan? timeout = null) => f.AddMessage("Warning", message, sender, timeout);
    public void AddNotificationMessage(string message, string sender, TimeSpan? timeout = null) => f.AddMessage("Notification", message, sender, timeout);

    public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeDeliveryOrders = true) =>
        f.Orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeDeliveryOrders || !(o is IDeliveryOrder))).ToList();
    public IOrder GetOrderById(Guid orderId) => f.Need(orderId);
    public IOrder TryGetOrderById(Guid orderId) => f.Find(orderId);
    public string TryGetOrderExternalDataByKey(IOrder order, string key) => f.Need(order.Id).ExternalData.TryGetValue(key, out var v) ? v : null;

    public IClient GetClientById(Guid clientId) => TryGetClientById(clientId) ?? throw new EntityNotFoundException(clientId, typeof(IClient));
    public IClient TryGetClientById(Guid clientId) => f.Clients.FirstOrDefault(c => c.Id == clientId);
    public IClient TryGetClientByPhone(ICredentials credentials, string phone) { f.Auth(credentials); return f.FindClientByPhone(phone); }

    public void AddClientToOrder(ICredentials credentials, IOrder order, IClient client)
    {
        f.Auth(credentials);
        if (TryGetClientById(client?.Id ?? Guid.Empty) == null) throw new EntityNotFoundException(client?.Id ?? Guid.Empty, typeof(IClient));
        f.Apply(screen, (order.Id, null, w => { Front.CheckOpen(w); if (!w.CustomerIds.Contains(client.Id)) w.CustomerIds = w.CustomerIds.Append(client.Id).ToArray(); }));
    }

    public bool TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> editor)
    {
        var id = f.ScreenOrderId;
        if (id == null) return false;
        editor((f.Need(id.Value), f.ScreenOperations, f.ViewManager));
        return true;
    }

    public IEditSession CreateEditSession() => new EditSession();
    public ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession editSession)
    {
        f.Auth(credentials);
        return new SubmittedEntities { Orders = f.Apply(screen, ((EditSession)editSession).Ops.ToArray()) };
    }

    public void PrintOrderItems(ICredentials credentials, IOrder order, IReadOnlyList<IOrderCookingItem> items)
    {
        f.Auth(credentials);
        var ids = new HashSet<Guid>(items.Select(i => i.Id));
        string[] printed = null;
        f.Apply(screen, (order.Id, null, w =>
        {
            Front.CheckOpen(w);
            var toPrint = w.Items.OfType<OrderItem>().Where(i => ids.Contains(i.Id) && i.Status == OrderItemStatus.Added).ToList();
            printed = toPrint.Select(i => $"{i.Product.Name} x {i.Amount}").ToArray();
            w.Items = w.Items.Select(i => i is OrderItem x && toPrint.Contains(x) ? x.With(y => y.Status = OrderItemStatus.Printed) : i).ToArray();
        }));
        if (printed.Length > 0) f.KitchenTickets.Add((order.Id, printed));
    }

    // BeforeOrderBill, then every BillChequePrinting handler's cheque is kept as printed, then the order is Bill.
    public void PrintBillCheque(ICredentials credentials, IOrder order, PrinterSelectionMode printerSelectionMode)
    {
        var user = f.Auth(credentials);
        var o = f.Need(order.Id);
        f.CheckFree(o.Id, screen);
        if (o.Status != OrderStatus.New && o.Status != OrderStatus.Bill) throw new InvalidOperationException($"Order {o.Number} is {o.Status}.");
        lock (f.sync) f.busy.Add(o.Id);
        try
        {
            f.Notifications.BeforeOrderBill.Raise((o, user, f.ScreenOperations, f.ViewManager));
            foreach (var cheque in f.Notifications.BillChequePrinting.Invoke(o.Id))
                if (cheque != null) f.BillCheques.Add((o.Id, cheque));
            f.Apply(true, (o.Id, null, w => { Front.CheckOpen(w); w.Status = OrderStatus.Bill; }));
        }
        finally { lock (f.sync) f.busy.Remove(o.Id); }
    }

    public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback) =>
        f.Keep(f.buttons, new PluginMenuButton(caption, callback));
    public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor) => f.Keep(f.processors, processor);
}

public sealed class NotificationService : INotificationService
{
    internal NotificationService(ILog log)
    {
        OrderChanged = new(log); BeforeOrderBill = new(log); BillChequePrinting = new(log); OrderSplittedByCashRegisters = new(log);
        OrderStorned = new(log); BeforeDeleteOrder = new(log); NavigatingToPaymentScreen = new(log); CafeSessionOpening = new(log);
    }

    public Notification<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    public Notification<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill { get; }
    public ResultNotification<Guid, BillCheque> BillChequePrinting { get; }
    public Notification<(IOrder order, Guid[] splittedByOrder, IUser user)> OrderSplittedByCashRegisters { get; }
    public Notification<(IOrder order, IUser user)> OrderStorned { get; }
    public Notification<(IOrder order, IUser user)> BeforeDeleteOrder { get; }
    public Notification<(IOrder order, IPointOfSale pointOfSale, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
    public Notification<(IReceiptPrinter printer, IViewManager vm)> CafeSessionOpening { get; }
}

// Changes to orders, checked and applied together on SubmitChanges.
public sealed class EditSession : IEditSession
{
    internal readonly List<(Guid Id, int? Revision, Action<Order> Apply)> Ops = new();
    private void Add(IOrder order, Action<Order> apply) => Ops.Add((order.Id, order.Revision, apply));

    public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order) => Add(order, o => o.ExternalData[key] = value);

    public void AddPaymentItem(decimal sum, IikoCard51PaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order) => Add(order, o =>
    {
        Front.CheckOpen(o);
        var left = o.ResultSum - o.PaymentsSum;
        if (sum <= 0 || sum > left) throw new ArgumentOutOfRangeException(nameof(sum), sum, $"Order {o.Number} has {left} left to pay.");
        o.Payments = o.Payments.Append(new PaymentItem { Type = paymentType, Sum = sum, AdditionalData = additionalData }).ToArray();
    });

    public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order) => Add(order, o =>
    {
        Front.CheckOpen(o);
        var p = o.Payments.OfType<PaymentItem>().FirstOrDefault(x => x.Id == paymentItem.Id) ?? throw new EntityNotFoundException(paymentItem.Id, typeof(IPaymentItem));
        if (p.IsProcessed) throw new InvalidOperationException($"Payment {p.Id} is processed.");
        o.Payments = o.Payments.Where(x => x != p).ToArray();
    });
}

public sealed class SubmittedEntities : ISubmittedEntities { public IReadOnlyList<IOrder> Orders { get; internal set; } }

// Permission popups read the pins queued in Front.PinsToType: none queued is a cancel.
public sealed class ViewManager : IViewManager
{
    private readonly Front f;
    internal ViewManager(Front front) { f = front; }
    /// <summary>
    /// showCancelButton is ignored here, where the real popup shows its cancel button only when it
    /// is true; a queued pin whose user lacks permissionCode also gives null, just as an empty
    /// queue does.
    /// </summary>
    public IUser ShowCheckPermissionPopup(string permissionCode, bool showCancelButton) =>
        f.PinsToType.TryDequeue(out var pin) ? f.Snap(f.users).FirstOrDefault(u => u.Pin == pin && u.Permissions.Contains(permissionCode)) : null;
}

public sealed class ReceiptPrinter : IReceiptPrinter { }
public sealed class PaymentScreenContext : INavigatingToPaymentScreenOperationContext { }

public sealed class FrontLog : ILog
{
    public Kept<string> Lines { get; } = new();
    public void Info(string message) => Write("INFO", message, null);
    public void Warn(string message, Exception exception = null) => Write("WARN", message, exception);
    public void Error(string message, Exception exception = null) => Write("ERROR", message, exception);

    private void Write(string level, string message, Exception e)
    {
        // Each line goes to the console and to Lines rather than to the front's log files, so the
        // plug-in's log can be read back from Lines.
        var line = $"{DateTime.Now:HH:mm:ss.fff} {level} {message}" + (e == null ? "" : Environment.NewLine + e);
        Lines.Add(line);
        Console.WriteLine(line);
    }
}

// What the front kept; safe to read while it works.
public sealed class Kept<T> : IReadOnlyList<T>
{
    private readonly List<T> items = new();
    internal void Add(T item) { lock (items) items.Add(item); }
    private T[] Snap() { lock (items) return items.ToArray(); }
    public int Count => Snap().Length;
    public T this[int index] => Snap()[index];
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Snap()).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
