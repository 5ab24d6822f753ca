/*
 * Hooks into cheque printing to append a loyalty sign-up block. The block is a heading and a QR
 * code for JoinUsUrl, printed after the cheque of a non-delivery order that has no customer
 * attached. Register installs one instance through PluginContext.Operations, and every other hook
 * of the interface is left empty. Failures inside the hook are logged and end in an empty result,
 * so the cheque prints without the block.
 */
namespace Plugin.EvbeNor.App.Processors
{
    using System;
    using System.Linq;
    using System.Xml.Linq;

    using Resto.Front.Api;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Device;
    using Resto.Front.Api.Data.Device.Results;
    using Resto.Front.Api.Data.Device.Tasks;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Print;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Devices;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.UI;

    using global::Serilog;

    using Plugin.EvbeNor.App.Extensions.Order;
    using PluginContext = Plugin.EvbeNor.PluginContext;

    /// <summary>
    /// As a MarshalByRefObject, callers in another application domain reach this instance through a
    /// proxy rather than a copy.
    /// </summary>
    public sealed class ChequeTaskProcessor : MarshalByRefObject, IChequeTaskProcessor
    {
        public bool IsPrimary => false;

        /// <summary>
        /// Returning a null lease means the remoting runtime never expires this object.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Every early return yields a result with no extra documents, which leaves the cheque
        /// unchanged.
        /// </summary>
        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            try
            {
                if (!PluginContext.ConnectionConfig.Enable)
                {
                    return new BeforeDoCheckActionResult();
                }

                // Single throws when no order, or more than one, matches the task's OrderId; the
                // general catch below then logs the error and returns the empty result.
                var order = PluginContext.Operations
                    .GetOrders(false, false)
                    .Single(item => item.Id == chequeTask.OrderId);

                if (order is IDeliveryOrder)
                {
                    return new BeforeDoCheckActionResult();
                }

                // This runs before the customer check, so payment limits are refreshed for every
                // non-delivery order while the connection is enabled, whether or not a QR code is
                // printed.
                order.UpdatePaymentLimits(PluginContext.Operations);

                // A null CustomerIds counts as having no customers.
                if (order.CustomerIds?.Any() ?? false)
                {
                    return new BeforeDoCheckActionResult();
                }

                if (string.IsNullOrWhiteSpace(PluginContext.ConnectionConfig.JoinUsUrl))
                {
                    return new BeforeDoCheckActionResult();
                }

                // UriBuilder adds http when the value has no scheme; a value it cannot parse
                // raises UriFormatException, which is handled below without logging.
                var uri = new UriBuilder(PluginContext.ConnectionConfig.JoinUsUrl).Uri;

                var document = new XElement("doc");

                // The markup is built as an XML tree: a centred heading in the f2 element, then a
                // medium-sized QR code with medium error correction that encodes the URI.
                document.Add(new XElement("center", new XElement("f2", "ПОДКЛЮЧИТЬСЯ К ПРОГРАММЕ ЛОЯЛЬНОСТИ")));
                document.Add(new XElement("qrcode", new XAttribute("size", "medium"), new XAttribute("correction", "medium"), uri.ToString()));

                return new BeforeDoCheckActionResult
                {
                    AfterCheque = new System.Collections.Generic.List<Document>
                    {
                        new Document
                        {
                            Markup = document,
                        },
                    },
                };
            }
            catch (UriFormatException)
            {
                return new BeforeDoCheckActionResult();
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);

                return new BeforeDoCheckActionResult();
            }
        }

        /// <summary>
        /// Returns the registration handle, or null when registration failed, so a caller that
        /// disposes it must handle null. A license restriction is logged as "not registered", and
        /// other errors are logged with their message.
        /// </summary>
        public static IDisposable Register()
        {
            IDisposable chequeTaskProcessor = null;

            try
            {
                chequeTaskProcessor = PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor());

                Log.Information("{ProcessorName} was registered.", nameof(ChequeTaskProcessor));
            }
            catch (LicenseRestrictionException e)
            {
                Log.Error(e, "{ProcessorName} was not registered.", nameof(ChequeTaskProcessor));
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }

            return chequeTaskProcessor;
        }
    }
}
