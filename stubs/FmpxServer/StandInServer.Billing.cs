// Stand-in for the FMPX server (the vendor's own server, which can't be had): billing. It answers
// unpaid: no subscription is active and no order is ever paid, except what a test marks paid itself
// in the control file ($WELVAREX_FMPX_ROOT/paid: one login, order id or registration id a line).
using System.Globalization;
using Welvarex.Infrastructure.Fmpx;

namespace FmpxStandIn;

sealed partial class StandInServer
{
    private static readonly FmpxPlan[] Plans =
    [
        new("monthly", "Premium, one month", 30, 499, "EUR", new FmpxEntitlements(true, true, 5, 50), true),
        new("yearly", "Premium, one year", 365, 4990, "EUR", new FmpxEntitlements(true, true, 5, 50), true),
    ];
    private const long DomainRenewPrice = 1500;
    private readonly Dictionary<string, Order> _orders = new();

    /// <summary>Whether a test listed this login or order id in the control file.</summary>
    private bool Paid(string key) =>
        File.Exists(_paidFile) && File.ReadLines(_paidFile).Any(line => line.Trim().Equals(key, StringComparison.OrdinalIgnoreCase));

    private bool SubscriptionActive(User user) =>
        Paid(user.Login) || _orders.Values.Any(o => o.User == user && o.Kind == "plan" && Paid(o.Id));

    private FmpxPaymentState StateOf(Order order) =>
        Paid(order.Id) ? (order.Kind == "plan" ? FmpxPaymentState.Activated : FmpxPaymentState.Paid)
        : order.ExpiresMs > NowMs ? FmpxPaymentState.Awaiting : FmpxPaymentState.Expired;

    private byte[] Billing(Session session, FmpxOpcode opcode, Fields q, byte[] body)
    {
        var user = session.User;
        switch (opcode)
        {
            case FmpxOpcode.SubGet:
                return FmpxExtMessages.EncodeSubscriptionInfo(SubscriptionActive(user)
                    ? new FmpxSubscriptionInfo(FmpxSubscriptionStatus.Active, true, "monthly",
                        (ulong)DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeMilliseconds(), Plans[0].Entitlements, false)
                    : new FmpxSubscriptionInfo(FmpxSubscriptionStatus.None, false, "", 0, new FmpxEntitlements(false, false, 0, 1), false));
            case FmpxOpcode.SubPlansList:
                return FmpxExtMessages.EncodePlansList(Plans);
            case FmpxOpcode.PaySessionCreate:
                var (planId, crid) = FmpxExtMessages.DecodePaymentSessionCreate(body);
                var plan = Plans.FirstOrDefault(p => p.PlanId == planId) ?? throw new Refusal(FmpxErrorCode.InvalidArgument, "unknown_plan");
                var order = OrderFor(user, "plan", plan.PlanId, crid, plan.PriceMinor);
                return FmpxExtMessages.EncodePaymentSession(new FmpxPaymentSession(order.Id, order.Plan, PayUrl(order), StateOf(order),
                    (ulong)order.ExpiresMs, order.Amount, "EUR"));
            case FmpxOpcode.PayStatusGet:
                var known = KnownOrder(user, FmpxExtMessages.DecodeQueueRequestId(body));
                var state = StateOf(known);
                return FmpxExtMessages.EncodePaymentStatus(session.Ctx, new FmpxPaymentStatus(known.Id, known.Plan, state,
                    state == FmpxPaymentState.Expired ? "expired" : "", (ulong)NowMs, known.Amount, "EUR"));
            case FmpxOpcode.PayTransactions:
                return ServerMessages.List(_orders.Values.Where(o => o.User == user).OrderByDescending(o => o.CreatedMs)
                    .Take((int)Math.Clamp(q.UInt(2), 1, 100)).Select(o => ServerMessages.Transaction(new FmpxPaymentTransaction(
                        o.Id, o.Plan, o.Kind == "plan" ? $"Premium ({o.Plan})" : $"Domain {user.Domain}, one year",
                        (o.Amount / 100m).ToString("0.00", CultureInfo.InvariantCulture), "EUR",
                        StateOf(o) switch { FmpxPaymentState.Awaiting => "pending", FmpxPaymentState.Expired => "cancelled", _ => "paid" },
                        "stand-in", (ulong)o.CreatedMs, 0, false, false, 0))));
            case FmpxOpcode.PayCancelSubscription:
                KnownOrder(user, FmpxExtMessages.DecodeQueueRequestId(body));
                throw new Refusal(FmpxErrorCode.Conflict, "no_active_subscription");
            case FmpxOpcode.DomainInfoGet:
                // Within 30 days of the end the term is expiring; past it, expired (and still renewable).
                var days = (int)Math.Floor((user.DomainExpiry - DateTimeOffset.UtcNow).TotalDays);
                var domainState = days < 0 ? FmpxDomainState.Expired : days <= 30 ? FmpxDomainState.ExpiringSoon : FmpxDomainState.Active;
                return FmpxExtMessages.EncodeDomainInfo(session.Ctx, new FmpxDomainInfo(session.Ctx, user.Domain, true, domainState,
                    user.DomainExpiry.ToUnixTimeSeconds(), days, days < 0, true, DomainRenewPrice, "EUR", 1, false, ""));
            case FmpxOpcode.DomainRenewCreate:
                var renewal = OrderFor(user, "domain", "domain", FmpxExtMessages.DecodeDomainRenewRequest(body), DomainRenewPrice);
                return FmpxExtMessages.EncodeDomainRenewSession(session.Ctx, new FmpxDomainRenewSession(renewal.Id, user.Domain,
                    PayUrl(renewal), StateOf(renewal), (ulong)renewal.ExpiresMs, renewal.Amount, "EUR", 1));
            default:
                throw new Refusal(FmpxErrorCode.Unsupported, "unsupported_operation");
        }
    }

    /// <summary>The same client request id gets the same order; a second open plan order is refused.</summary>
    private Order OrderFor(User user, string kind, string plan, string crid, long amount)
    {
        if (_orders.Values.FirstOrDefault(o => o.User == user && o.Crid == crid && crid.Length > 0) is { } same)
            return same;
        if (kind == "plan" && _orders.Values.Any(o => o.User == user && o.Kind == kind && StateOf(o) == FmpxPaymentState.Awaiting))
            throw new Refusal(FmpxErrorCode.Conflict, "order_pending");
        var order = new Order(Guid.NewGuid().ToString("N"), user, kind, plan, crid, amount, NowMs);
        _orders[order.Id] = order;
        Console.WriteLine($"order {order.Id} for {user.Login} ({kind} {plan}): awaiting payment");
        return order;
    }

    private Order KnownOrder(User user, string id) =>
        _orders.GetValueOrDefault(id) is { } order && order.User == user ? order : throw new Refusal(FmpxErrorCode.NotFound, "unknown_order");

    private static string PayUrl(Order order) => $"https://pay.invalid/o/{order.Id}";
}
