// Part of the iikoFront stand-in: the Resto.Front.Api data types, and their in-memory classes (Resto.Front.Api.InMemory).

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity { Guid Id { get; } }

    public sealed class EntityChangedEventArgs<T> : EventArgs where T : IEntity
    {
        public EntityChangedEventArgs(T entity) { Entity = entity; }
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IPhone { string Value { get; } bool IsMain { get; } }
    public interface IClient : IEntity { IReadOnlyList<IPhone> Phones { get; } }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials { }
    public interface IUser : IEntity { string Name { get; } }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType : IEntity { string Name { get; } }

    public enum IikoCard51SearchScope { Global }

    public sealed class IikoCard51PaymentItemAdditionalData
    {
        public string Credential { get; set; }
        public IikoCard51SearchScope SearchScope { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }
    public enum OrderItemStatus { Added, Printed }

    public interface IProduct { string Name { get; } }
    public interface IOrderRootItem : IEntity { }
    public interface IOrderCookingItem : IOrderRootItem { OrderItemStatus Status { get; } }
    public interface IOrderModifierItem : IEntity { IProduct Product { get; } }
    public interface IOrderProductItem : IOrderCookingItem { IProduct Product { get; } IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; } }
    public interface IPaymentItem : IEntity { IPaymentType Type { get; } }

    public interface IOrder : IEntity
    {
        int Number { get; }
        int Revision { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        Guid? StornedOrderId { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
    }

    public interface IDeliveryOrder : IOrder { IClient Client { get; } string Phone { get; } }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal : IEntity { string Name { get; } }
    public interface ITerminalsGroup : IEntity { string Name { get; } }
    public interface IRestaurant { string Name { get; } string DepartmentCode { get; } string CompanyName { get; } Guid DepartmentId { get; } }
    public interface ITerminalSettings { bool IsMainTerminal { get; } CultureInfo UICulture { get; } }
    public interface ICafeSession { int Number { get; } DateTime OpenTime { get; } }
    public interface IPointOfSale { }
}

namespace Resto.Front.Api.Data.Cheques
{
    public sealed class BillCheque { public XElement AfterFooter { get; set; } }
}

namespace Resto.Front.Api.Data.Print
{
    public enum PrinterSelectionMode { Default }
    public sealed class Document { public XElement Markup { get; set; } }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo { }
    public sealed class CashRegisterChequeExtensions { }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public sealed class PostResult { }
    public sealed class BeforeDoCheckActionResult { public List<Document> AfterCheque { get; set; } }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public sealed class ChequeTask { public Guid OrderId { get; internal set; } }
}

namespace Resto.Front.Api.InMemory
{
    public sealed class Phone : IPhone { public string Value { get; internal set; } public bool IsMain { get; internal set; } }
    public sealed class Client : IClient
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; internal set; }
        public IReadOnlyList<IPhone> Phones { get; internal set; }
    }
    public sealed class User : IUser
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; internal set; }
        internal string Pin;
        internal HashSet<string> Permissions;
    }
    internal sealed class Credentials : ICredentials { internal User User; }
    public sealed class PaymentType : IPaymentType { public Guid Id { get; } = Guid.NewGuid(); public string Name { get; internal set; } }
    public sealed class Product : IProduct { public string Name { get; internal set; } }
    public sealed class OrderItem : IOrderProductItem
    {
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public IProduct Product { get; internal set; }
        public decimal Price { get; internal set; }
        public decimal Amount { get; internal set; }
        public decimal Sum => Price * Amount;
        public OrderItemStatus Status { get; internal set; }
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; internal set; } = new IOrderModifierItem[0];
        internal OrderItem With(Action<OrderItem> change) { var c = (OrderItem)MemberwiseClone(); change(c); return c; }
    }
    public sealed class PaymentItem : IPaymentItem
    {
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public IPaymentType Type { get; internal set; }
        public decimal Sum { get; internal set; }
        public bool IsProcessed { get; internal set; }
        public IikoCard51PaymentItemAdditionalData AdditionalData { get; internal set; }
        internal PaymentItem With(Action<PaymentItem> change) { var c = (PaymentItem)MemberwiseClone(); change(c); return c; }
    }
    // One version of an order: never changed once the front has published it.
    public class Order : IOrder
    {
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Number { get; internal set; }
        public int Revision { get; internal set; }
        public OrderStatus Status { get; internal set; }
        public DateTime OpenTime { get; internal set; }
        public DateTime? CloseTime { get; internal set; }
        /// <summary>
        /// This adds Price times Amount over the items of this class only, so modifiers, discounts
        /// and surcharges never enter it, unlike the real front's ResultSum, which is the order
        /// total after discounts and surcharges.
        /// </summary>
        public decimal ResultSum => Items.OfType<OrderItem>().Sum(i => i.Sum);
        public decimal ProcessedPaymentsSum => Payments.OfType<PaymentItem>().Where(p => p.IsProcessed).Sum(p => p.Sum);
        public IReadOnlyList<Guid> CustomerIds { get; internal set; } = new Guid[0];
        public Guid? StornedOrderId { get; internal set; }
        public IReadOnlyList<IPaymentItem> Payments { get; internal set; } = new IPaymentItem[0];
        public IReadOnlyList<IOrderRootItem> Items { get; internal set; } = new IOrderRootItem[0];
        internal Dictionary<string, string> ExternalData = new();
        internal decimal PaymentsSum => Payments.OfType<PaymentItem>().Sum(p => p.Sum);

        internal Order Copy()
        {
            var copy = (Order)MemberwiseClone();
            copy.ExternalData = new Dictionary<string, string>(ExternalData);
            return copy;
        }
    }
    public sealed class DeliveryOrder : Order, IDeliveryOrder { public IClient Client { get; internal set; } public string Phone { get; internal set; } }
    public sealed class Terminal : ITerminal, ITerminalsGroup { public Guid Id { get; set; } = Guid.NewGuid(); public string Name { get; set; } }
    public sealed class Restaurant : IRestaurant
    {
        public string Name { get; set; }
        public string DepartmentCode { get; set; }
        public string CompanyName { get; set; }
        public Guid DepartmentId { get; set; } = Guid.NewGuid();
    }
    /// <summary>
    /// These are fixed defaults (a main terminal with the ru-RU culture) unless they are set, while
    /// the real front reports the host terminal's own configured settings.
    /// </summary>
    public sealed class TerminalSettings : ITerminalSettings { public bool IsMainTerminal { get; set; } = true; public CultureInfo UICulture { get; set; } = new CultureInfo("ru-RU"); }
    public sealed class CafeSession : ICafeSession { public int Number { get; internal set; } public DateTime OpenTime { get; internal set; } }
    public sealed class PointOfSale : IPointOfSale { }
    public sealed class CashRegisterInfo : ICashRegisterInfo { }
}
