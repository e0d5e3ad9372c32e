// Replacement for the loyalty service that the plug-in calls through the front's external operations
// (GetCustomer, Hold, CancelHold). Guests and their accounts load from JSON; holds really reserve balance
// and cancels really release it. Each hold and cancel is printed with the account and the balance left.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GetKiosk.Shared.Models;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace Loyalty.InMemory
{
    /// <summary>
    /// Each guest pairs identifiers with a stored customer record whose bonus values stay as
    /// loaded, and Balance subtracts the amounts in the shared hold table from them. GetCustomer
    /// answers with a JSON round-trip copy whose bonus values are replaced by those balances. Hold
    /// finds the guest by customer code, sums the requested amounts per account, and checks every
    /// account before recording any item under a fresh reference of H plus a counter. CancelHold
    /// drops references from the table, which raises the balance again.
    /// </summary>
    public sealed class LoyaltyGuest
    {
        /// <summary>QR codes, phones or cards that identify the guest.</summary>
        public List<string> Identifiers { get; set; } = new();
        public CustomerResponse Customer { get; set; }
    }

    public sealed class InMemoryLoyaltyService
    {
        public const string NotHeldMessage = "бонусы не были предварительно захолдированы";

        private readonly object _sync = new();
        private readonly Dictionary<string, (CustomerBonus Account, decimal Amount)> _holds = new();
        private int _lastRef;

        /// <summary>The front's payment type that bonus payments take.</summary>
        public Guid BonusPaymentTypeId { get; set; }
        public List<LoyaltyGuest> Guests { get; set; } = new();
        [JsonIgnore] public TextWriter Output { get; set; } = Console.Out;

        public static InMemoryLoyaltyService Load(string file) =>
            JsonConvert.DeserializeObject<InMemoryLoyaltyService>(File.ReadAllText(file));

        public void Register(IOperationService front, string serviceName)
        {
            front.RegisterExternalOperation<CustomerRequest, CustomerResponse>(serviceName, "GetCustomer", GetCustomer);
            front.RegisterExternalOperation<HoldRequest, HoldResponse>(serviceName, "Hold", Hold);
            front.RegisterExternalOperation<CancelHoldRequest, CancelHoldResponse>(serviceName, "CancelHold", CancelHold);
        }

        /// <summary>What the account holds less what is reserved on it.</summary>
        public decimal Balance(string accountRef)
        {
            lock (_sync)
            {
                var account = Guests.SelectMany(g => g.Customer.Bonuses).First(b => b.Oid == accountRef);
                return (account.Value ?? 0) - _holds.Values.Where(h => h.Account == account).Sum(h => h.Amount);
            }
        }

        public CustomerResponse GetCustomer(CustomerRequest request)
        {
            var guest = Guests.FirstOrDefault(g => g.Identifiers.Contains(request.Identifier));
            if (guest == null)
                return new CustomerResponse { Success = false, ErrorCode = "404", UserMessage = "Гость не найден" };
            var customer = JsonConvert.DeserializeObject<CustomerResponse>(JsonConvert.SerializeObject(guest.Customer));
            customer.Success = true;
            foreach (var bonus in customer.Bonuses)
                bonus.Value = Balance(bonus.Oid);
            return customer;
        }

        /// <summary>Reserves every item or none: a balance that falls short refuses the whole hold.</summary>
        public HoldResponse Hold(HoldRequest request)
        {
            lock (_sync)
            {
                var accounts = Guests.FirstOrDefault(g => g.Customer.Code == request.Code)?.Customer.Bonuses;
                foreach (var wanted in request.Items.GroupBy(i => i.AccountRef))
                {
                    var account = accounts?.FirstOrDefault(b => b.Oid == wanted.Key);
                    if (account == null || Balance(account.Oid) < wanted.Sum(i => i.Amount))
                        return new HoldResponse
                        {
                            Success = false,
                            ErrorCode = "402",
                            UserMessage = account == null
                                ? $"Счёт {wanted.Key} не найден"
                                : $"Недостаточно бонусов на счёте {wanted.Key}: доступно {Balance(account.Oid)}"
                        };
                }

                var response = new HoldResponse { Success = true, PaymentTypeId = BonusPaymentTypeId };
                foreach (var item in request.Items)
                {
                    var reference = $"H{++_lastRef}";
                    var account = accounts.First(b => b.Oid == item.AccountRef);
                    _holds[reference] = (account, item.Amount);
                    response.Items.Add(new HoldBonusItemResponse { AccountRef = item.AccountRef, Ref = reference, Amount = item.Amount });
                    Output.WriteLine($"[loyalty] hold {reference}: {item.Amount} on {item.AccountRef}, balance left {Balance(item.AccountRef)}");
                }
                return response;
            }
        }

        /// <summary>Releases each Ref; one that is not held is answered as success with NotHeldMessage.</summary>
        public CancelHoldResponse CancelHold(CancelHoldRequest request)
        {
            lock (_sync)
            {
                var response = new CancelHoldResponse { Success = true };
                foreach (var item in request.Items)
                {
                    if (item.Ref == null || !_holds.Remove(item.Ref, out var hold))
                    {
                        response.ErrorDescription = NotHeldMessage;
                        Output.WriteLine($"[loyalty] cancel {item.Ref}: not held");
                        continue;
                    }
                    Output.WriteLine($"[loyalty] cancel {item.Ref}: {hold.Amount} back on {hold.Account.Oid}, balance left {Balance(hold.Account.Oid)}");
                }
                return response;
            }
        }
    }
}
