// Part of the iikoFront stand-in: the in-memory front (its state) and the actions a cashier takes on it.

namespace Resto.Front.Api.InMemory;

// Orders are versions: each change makes a copy with a new, globally increasing revision and raises OrderChanged.
public sealed class Front : IPluginIntegrationService, IServiceProvider
{
    internal readonly object sync = new();
    internal readonly List<Order> orders = new();
    internal readonly List<User> users = new();
    internal readonly List<Client> clients = new();
    internal readonly List<PaymentType> paymentTypes = new();
    internal readonly List<CafeSession> sessions = new();
    internal readonly List<IChequeTaskProcessor> processors = new();
    internal readonly List<PluginMenuButton> buttons = new();
    internal readonly HashSet<Guid> busy = new();
    private int lastRevision, lastNumber;

    private Front(string configsDirectory)
    {
        ConfigsDirectory = Directory.CreateDirectory(configsDirectory).FullName;
        Notifications = new NotificationService(Log);
        Operations = new OperationService(this, false);
        ScreenOperations = new OperationService(this, true);
        ViewManager = new ViewManager(this);
        Cashier = AddUser("Кассир", "1111", "B_ADM");
    }

    // A fresh front (main terminal, a cashier with pin 1111), set as Resto.Front.Api.PluginContext.
    public static Front Create(string configsDirectory = null)
    {
        var f = new Front(configsDirectory ?? Path.Combine(Path.GetTempPath(), "iikoFront", "PluginConfigs"));
        PluginContext.Log = f.Log;
        PluginContext.Operations = f.Operations;
        PluginContext.Notifications = f.Notifications;
        PluginContext.Integration = f;
        PluginContext.Services = f;
        return f;
    }

    // The host's set-up: Create, the plug-ins' user (pin 753159), cash and bonus payment types, an open cafe session.
    public static Front CreateDefault(string configsDirectory = null)
    {
        var f = Create(configsDirectory);
        f.AddUser("Плагины", "753159");
        f.AddPaymentType("Наличные");
        f.AddPaymentType("Бонусы BeInTouch");
        f.OpenCafeSession();
        return f;
    }

    public Func<DateTime> Now { get; set; } = () => DateTime.Now;
    public string ConfigsDirectory { get; }
    public Terminal Terminal { get; } = new() { Name = "Касса 1" };
    public Terminal TerminalsGroup { get; } = new() { Name = "Группа терминалов 1" };
    public Restaurant Restaurant { get; } = new() { Name = "Ресторан", DepartmentCode = "1", CompanyName = "ООО Ресторан" };
    public TerminalSettings Settings { get; } = new();
    public PointOfSale PointOfSale { get; } = new();
    public CashRegisterInfo CashRegister { get; } = new();
    public ReceiptPrinter Printer { get; } = new();
    public FrontLog Log { get; } = new();
    public OperationService Operations { get; }
    internal OperationService ScreenOperations { get; }
    public NotificationService Notifications { get; }
    public ViewManager ViewManager { get; }
    public User Cashier { get; }
    private ICredentials CashierCredentials => new Credentials { User = Cashier };
    // The order open on the cashier's screen.
    public Guid? ScreenOrderId { get; private set; }
    // Pins the cashier types into the next permission popups (none queued: the popup is cancelled).
    public ConcurrentQueue<string> PinsToType { get; } = new();

    public Kept<(string Kind, string Sender, string Text, TimeSpan? Timeout)> Messages { get; } = new();
    public Kept<(Guid OrderId, BillCheque Cheque)> BillCheques { get; } = new();
    public Kept<(Guid OrderId, Document Document)> Documents { get; } = new();
    public Kept<(Guid OrderId, string[] Items)> KitchenTickets { get; } = new();

    public IReadOnlyList<IOrder> Orders => Snap(orders);
    public IReadOnlyList<IClient> Clients => Snap(clients);
    public IReadOnlyList<IPaymentType> PaymentTypes => Snap(paymentTypes);
    public IReadOnlyList<ICafeSession> CafeSessions => Snap(sessions);
    public IReadOnlyList<string> PluginButtons => Snap(buttons).Select(b => b.Caption).ToArray();
    public IReadOnlyList<IChequeTaskProcessor> ChequeTaskProcessors => Snap(processors);

    public string GetConfigsDirectoryPath() => ConfigsDirectory;
    public object GetService(Type serviceType) => new object[] { Operations, Notifications, this, Log }.FirstOrDefault(serviceType.IsInstanceOfType);

    public User AddUser(string name, string pin, params string[] permissions) =>
        Added(users, new User { Name = name, Pin = pin, Permissions = new HashSet<string>(permissions) });
    public IPaymentType AddPaymentType(string name) => Added(paymentTypes, new PaymentType { Name = name });
    // Adds a guest to the front's client list.
    public IClient AddClient(string name, string phone) =>
        Added(clients, new Client { Name = name, Phones = new IPhone[] { new Phone { Value = phone, IsMain = true } } });

    // ---- the cashier's actions ----

    public IOrder CreateOrder(params (string Name, decimal Price, decimal Amount)[] items) => Add(new Order { Items = items.Select(NewItem).ToArray() });

    public IDeliveryOrder CreateDeliveryOrder(IClient client, params (string Name, decimal Price, decimal Amount)[] items) => (IDeliveryOrder)Add(new DeliveryOrder
    {
        Client = client, Phone = client?.Phones.FirstOrDefault(p => p.IsMain)?.Value,
        CustomerIds = client == null ? new Guid[0] : new[] { client.Id }, Items = items.Select(NewItem).ToArray()
    });

    public IOrder AddItem(Guid orderId, string name, decimal price, decimal amount) =>
        Change(orderId, w => { CheckOpen(w); w.Items = w.Items.Append(NewItem((name, price, amount))).ToArray(); });

    public IOrder AddGuest(Guid orderId, IClient client) { ScreenOperations.AddClientToOrder(CashierCredentials, Need(orderId), client); return Need(orderId); }
    public IOrder AddGuest(Guid orderId, string name, string phone) => AddGuest(orderId, FindClientByPhone(phone) ?? AddClient(name, phone));

    public IOrder OpenOrder(Guid orderId) { var o = Need(orderId); ScreenOrderId = orderId; return o; }
    public void CloseOrderScreen() => ScreenOrderId = null;

    public IOrder Bill(Guid orderId) { ScreenOperations.PrintBillCheque(CashierCredentials, Need(orderId), default); return Need(orderId); }

    // Opens the order on the payment screen; it stays open there until PayAndClose or CloseOrderScreen.
    public IOrder GoToPaymentScreen(Guid orderId)
    {
        var o = Need(orderId);
        CheckOpen(o);
        ScreenOrderId = orderId;
        Notifications.NavigatingToPaymentScreen.Raise((o, PointOfSale, ScreenOperations, ViewManager, new PaymentScreenContext()));
        return Need(orderId);
    }

    // Each processor's BeforeDoCheckAction (its AfterCheque documents kept as printed), what is left paid
    // with the given type (default: the first), payments processed, order Closed, then AfterDoCheckAction.
    public IOrder PayAndClose(Guid orderId, IPaymentType paymentType = null)
    {
        var task = new ChequeTask { OrderId = orderId };
        try
        {
            ScreenOrderId = orderId;
            CheckOpen(Need(orderId));
            foreach (var p in ChequeTaskProcessors)
                Guard(() => p.BeforeDoCheckAction(task, CashRegister, new CashRegisterChequeExtensions(), ViewManager)?.AfterCheque?.ForEach(d => Documents.Add((orderId, d))));
            var closed = Change(orderId, w =>
            {
                CheckOpen(w);
                var left = w.ResultSum - w.PaymentsSum;
                if (left > 0) w.Payments = w.Payments.Append(new PaymentItem { Type = paymentType ?? PaymentTypes.First(), Sum = left }).ToArray();
                w.Payments = w.Payments.OfType<PaymentItem>().Select(x => x.With(y => y.IsProcessed = true)).ToArray();
                w.Status = OrderStatus.Closed;
                w.CloseTime = Now();
            });
            foreach (var p in ChequeTaskProcessors) Guard(() => p.AfterDoCheckAction(task, new PostResult(), CashRegister, ViewManager));
            return closed;
        }
        finally { ScreenOrderId = null; }
    }

    // A new closed order of the opposite sums whose StornedOrderId is the closed order's id; raises OrderStorned with it.
    public IOrder Storno(Guid orderId)
    {
        var o = Need(orderId);
        if (o.Status != OrderStatus.Closed) throw new InvalidOperationException($"Order {o.Number} is {o.Status}, not closed.");
        var storno = Add(new Order
        {
            Status = OrderStatus.Closed, StornedOrderId = orderId, CustomerIds = o.CustomerIds,
            Items = o.Items.OfType<OrderItem>().Select(i => i.With(x => { x.Id = Guid.NewGuid(); x.Amount = -x.Amount; })).ToArray(),
            Payments = o.Payments.OfType<PaymentItem>().Select(p => p.With(x => { x.Id = Guid.NewGuid(); x.Sum = -x.Sum; })).ToArray()
        });
        Notifications.OrderStorned.Raise((storno, Cashier));
        return storno;
    }

    public IOrder DeleteOrder(Guid orderId)
    {
        var o = Need(orderId);
        CheckOpen(o);
        Notifications.BeforeDeleteOrder.Raise((o, Cashier));
        return Change(orderId, w => { CheckOpen(w); w.Status = OrderStatus.Deleted; w.Payments = new IPaymentItem[0]; });
    }

    // Replaces the order by orders of the given item groups (item indexes; none given: one per item), which keep
    // its guests, status, open time and external data; the order itself is gone. Raises OrderSplittedByCashRegisters.
    public IReadOnlyList<IOrder> SplitByCashRegisters(Guid orderId, params int[][] itemGroups)
    {
        Order o;
        lock (sync) { CheckOpen(o = Need(orderId)); orders.Remove(o); }
        var items = o.Items.ToArray();
        if (itemGroups.Length == 0) itemGroups = items.Select((_, i) => new[] { i }).ToArray();
        var children = itemGroups.Select(g => Add(new Order
        {
            Status = o.Status, OpenTime = o.OpenTime, CustomerIds = o.CustomerIds,
            ExternalData = new Dictionary<string, string>(o.ExternalData), Items = g.Select(i => items[i]).ToArray()
        })).ToList();
        Notifications.OrderSplittedByCashRegisters.Raise((o, children.Select(c => c.Id).ToArray(), Cashier));
        return children;
    }

    public ICafeSession OpenCafeSession()
    {
        Notifications.CafeSessionOpening.Raise((Printer, ViewManager));
        lock (sync) return Added(sessions, new CafeSession { Number = sessions.Count + 1, OpenTime = Now() });
    }

    public void PressButton(string caption) =>
        (Snap(buttons).FirstOrDefault(x => x.Caption == caption) ?? throw new InvalidOperationException($"No plug-in button '{caption}'.")).Callback((ViewManager, Printer));


    internal static void CheckOpen(Order o)
    {
        if (o.Status == OrderStatus.Closed || o.Status == OrderStatus.Deleted) throw new InvalidOperationException($"Order {o.Number} is {o.Status}.");
    }

    internal void CheckFree(Guid id, bool screen)
    {
        lock (sync)
            if (!screen && (busy.Contains(id) || ScreenOrderId == id)) throw new EntityAlreadyInUseException($"Order {id} is in use on the front.");
    }

    private static OrderItem NewItem((string Name, decimal Price, decimal Amount) i) => new() { Product = new Product { Name = i.Name }, Price = i.Price, Amount = i.Amount };
    internal T[] Snap<T>(List<T> list) { lock (sync) return list.ToArray(); }
    private T Added<T, TItem>(List<TItem> list, T item) where T : TItem { lock (sync) list.Add(item); return item; }

    internal IDisposable Keep<T>(List<T> list, T item)
    {
        Added(list, item);
        return new Disposer(() => { lock (sync) list.Remove(item); });
    }

    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception e) { Log.Error($"Cheque task processor failed: {e.Message}", e); }
    }

    internal Order Find(Guid id) { lock (sync) return orders.FirstOrDefault(o => o.Id == id); }
    internal Order Need(Guid id) => Find(id) ?? throw new EntityNotFoundException(id, typeof(IOrder));

    internal User Auth(ICredentials credentials)
    {
        lock (sync) return credentials is Credentials c && users.Contains(c.User) ? c.User : throw new AuthenticationException("Unknown credentials.");
    }

    internal IClient FindClientByPhone(string phone)
    {
        string Digits(string s) => new((s ?? "").Where(char.IsDigit).ToArray());
        var wanted = Digits(phone);
        return wanted.Length == 0 ? null : Clients.FirstOrDefault(c => c.Phones.Any(p => Digits(p.Value) == wanted));
    }

    internal void AddMessage(string kind, string text, string sender, TimeSpan? timeout)
    {
        Messages.Add((kind, sender, text, timeout));
        Log.Info($"[{kind}] {sender}: {text}");
    }

    private Order Commit(Order o)
    {
        o.Revision = ++lastRevision;
        var i = orders.FindIndex(x => x.Id == o.Id);
        if (i < 0) orders.Add(o); else orders[i] = o;
        return o;
    }

    private Order Add(Order o)
    {
        lock (sync)
        {
            o.Number = ++lastNumber;
            if (o.OpenTime == default) o.OpenTime = Now();
            if (o.Status == OrderStatus.Closed) o.CloseTime = o.OpenTime;
            Commit(o);
        }
        Notifications.OrderChanged.Raise(new EntityChangedEventArgs<IOrder>(o));
        return o;
    }

    private Order Change(Guid id, Action<Order> change) => Apply(true, (id, null, change))[0];

    // Applies changes to copies of the current versions, all or none: an order in use elsewhere throws
    // EntityAlreadyInUseException, a change made on an older revision EntityModifiedException.
    internal List<Order> Apply(bool screen, params (Guid Id, int? Revision, Action<Order> Apply)[] changes)
    {
        List<Order> changed;
        lock (sync)
        {
            var work = new Dictionary<Guid, Order>();
            foreach (var (id, revision, apply) in changes)
            {
                var current = Need(id);
                CheckFree(id, screen);
                if (revision != null && revision != current.Revision)
                    throw new EntityModifiedException($"Order {current.Number} was changed: revision {revision} is not the current {current.Revision}.");
                if (!work.TryGetValue(id, out var w)) work[id] = w = current.Copy();
                apply(w);
            }
            changed = work.Values.Select(Commit).ToList();
        }
        foreach (var o in changed) Notifications.OrderChanged.Raise(new EntityChangedEventArgs<IOrder>(o));
        return changed;
    }
}
