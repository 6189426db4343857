// Stands in for Plugin.Fingerprint, Plugin.LatestVersion and Plugin.InAppBilling. The fingerprint sensor
// and the user's answer live on the phone (Stubs.Device.Fingerprint*); the store sells nothing: every
// product is unknown unless a test puts it into CrossInAppBilling.TestPurchases.
using Plugin.Fingerprint.Abstractions;

namespace Plugin.Fingerprint.Abstractions
{
    public class AuthenticationRequestConfiguration
    {
        public AuthenticationRequestConfiguration(string title, string reason)
        {
            Title = title;
            Reason = reason;
        }

        public string Title { get; }
        public string Reason { get; }
    }

    public class FingerprintAuthenticationResult
    {
        public bool Authenticated { get; init; }
    }
}

namespace Plugin.Fingerprint
{
    public class CrossFingerprint
    {
        public static CrossFingerprint Current { get; } = new();

        static Func<global::Android.App.Activity> ActivityResolver { get; set; }

        public static void SetCurrentActivityResolver(Func<global::Android.App.Activity> resolver) => ActivityResolver = resolver;

        /// <summary>
        /// allowAlternativeAuthentication is ignored and only the fingerprint sensor counts,
        /// whereas the plugin also reports available when a PIN or password fallback is allowed and
        /// set up.
        /// </summary>
        public Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false) => Task.FromResult(Stubs.Device.FingerprintSensor);

        /// <summary>Shows the prompt on the phone and waits for its `finger ok|fail`.</summary>
        public async Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration config, CancellationToken cancellationToken = default)
        {
            if (!Stubs.Device.FingerprintSensor)
                return new FingerprintAuthenticationResult { Authenticated = false };
            var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Stubs.Device.FingerprintPrompt = config.Title + ": " + config.Reason;
            Stubs.Device.FingerprintAnswer = answer;
            using (cancellationToken.Register(() => answer.TrySetResult(false)))
            {
                try
                {
                    return new FingerprintAuthenticationResult { Authenticated = await answer.Task };
                }
                finally
                {
                    Stubs.Device.FingerprintPrompt = null;
                    Stubs.Device.FingerprintAnswer = null;
                }
            }
        }
    }
}

namespace Plugin.LatestVersion
{
    public class CrossLatestVersion
    {
        public static CrossLatestVersion Current { get; } = new();

        public Task OpenAppInStore()
        {
            Stubs.Device.Report("App-Store geöffnet");
            return Task.CompletedTask;
        }
    }
}

namespace Plugin.InAppBilling
{
    public enum ItemType
    {
        InAppPurchase,
        InAppPurchaseConsumable,
        Subscription,
    }

    public enum PurchaseState
    {
        Unknown,
        Purchased,
        Canceled,
        Pending,
        Failed,
    }

    public class InAppBillingProduct
    {
        public string ProductId { get; init; }
    }

    public class InAppBillingPurchase
    {
        public PurchaseState State { get; init; }
        public string TransactionIdentifier { get; init; }
    }

    public class InAppBillingPurchaseException : Exception
    {
    }

    public class CrossInAppBilling
    {
        public static CrossInAppBilling Current { get; } = new();

        /// <summary>For tests only: the products the store knows, with the outcome of buying one
        /// (null = the user cancels). Empty otherwise, so nothing can be bought.</summary>
        public static readonly Dictionary<string, PurchaseState?> TestPurchases = new();

        /// <summary>
        /// Always connects; the plugin gives false when the store's billing service cannot be
        /// reached.
        /// </summary>
        public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(true);

        public Task DisconnectAsync() => Task.CompletedTask;

        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) =>
            Task.FromResult<IEnumerable<InAppBillingProduct>>(productIds.Where(TestPurchases.ContainsKey)
                .Select(id => new InAppBillingProduct { ProductId = id }).ToList());

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType)
        {
            var state = TestPurchases.GetValueOrDefault(productId);
            Stubs.Device.Report("App-Store: Kauf " + productId + ": " + (state?.ToString() ?? "abgebrochen"));
            return Task.FromResult(state == null ? null
                : new InAppBillingPurchase { State = state.Value, TransactionIdentifier = Guid.NewGuid().ToString("N") });
        }

        /// <summary>
        /// Every transaction id is reported as finalized, even one the store never issued.
        /// </summary>
        public Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier)
        {
            Stubs.Device.Report("App-Store: Kauf bestätigt " + string.Join(", ", transactionIdentifier));
            return Task.FromResult<IEnumerable<(string, bool)>>(transactionIdentifier.Select(id => (id, true)).ToList());
        }
    }
}
