/*
 * Holds the set of enabled flag ids (D1 to D14) for one numbered variant and exposes each id as a
 * named boolean. FromEnvironment takes the variant number from ORDERFLOW_VARIANT, seeds the set
 * from that variant's Table row, then lets ORDERFLOW_DEFECTS replace the set entirely. Each of the
 * thirty Table rows lists nine ids, and every row includes D1. OrderService holds one instance and
 * reads properties such as SkipStockCheck while handling each call, so behaviour follows
 * configuration.
 */
namespace OrderFlow.Application;

/// <summary>
/// The 30 revisions and their planted defects.
///
/// Every defect is a runtime flag in <see cref="VariantOptions"/> that callers
/// read instead of hardcoding its enabled form. A revision is therefore a
/// runtime configuration, not a recompile.
/// </summary>
public sealed class VariantOptions
{
    /// <summary>The 1-based table index this instance was resolved from (1–30).</summary>
    public int Number { get; init; } = 1;

    /// <summary>The identifiers that are enabled for this revision (<c>D1</c>…<c>D14</c>).</summary>
    public IReadOnlySet<string> Enabled { get; init; } = new HashSet<string>();

    /// <summary>
    /// Matching follows the set's own comparer. Sets built by FromEnvironment ignore case, so
    /// On("d12") matches "D12". With the default empty Enabled, every property below is false.
    /// </summary>
    public bool On(string id) => Enabled.Contains(id);

    // ---- Booleans -------------------------------------------------------------
    public bool DiscountThresholdInclusive => On("D1");   // D1: ">=" on the promo threshold
    /// <summary>
    /// Each property calls On on every read, so it always reflects whatever Enabled holds.
    /// </summary>
    public bool ShippingBadgeOnSubtotal => On("D2");
    public bool ApiMoneyArithmeticInDouble => On("D3");
    public bool ApiSkipsQuantityValidation => On("D4");
    public bool CancelFromAnyStatus => On("D5");          // canceling a shipped order
    public bool InvoiceReadsLiveAddress => On("D6");
    public bool SkipOrderOwnershipCheck => On("D7");
    public bool OrderSearchCaseSensitive => On("D8");
    public bool InvoiceLegacyTemplate => On("D9");
    public bool NoDuplicateSubmitGuard => On("D10");
    public bool PagerFloorsPageCount => On("D11");
    /// <summary>
    /// Read by OrderService.PlaceCoreAsync to decide whether a line's quantity is compared with the
    /// product's stock.
    /// </summary>
    public bool SkipStockCheck => On("D12");
    public bool InvoiceShowsLocalTime => On("D13");
    /// <summary>
    /// Read by OrderService.PromoAppliesAsync to skip the earlier-placed-order count.
    /// </summary>
    public bool PromoOnAnyOrder => On("D14");

    // ---- Bindings -------------------------------------------------------------

    /// <summary>Resolves the revision from <c>ORDERFLOW_VARIANT</c> and the comma-separated <c>ORDERFLOW_DEFECTS</c> overlay, if any.</summary>
    public static VariantOptions FromEnvironment()
    {
        // A missing, non-numeric or out-of-range value falls back to 1: "7" gives 7, while "42",
        // "0" or "abc" give 1.
        var variantNumber = int.TryParse(Environment.GetEnvironmentVariable("ORDERFLOW_VARIANT"), out var n) && n is >= 1 and <= 30 ? n : 1;
        // The clamp to 1 to 30 guarantees a Table key, so this lookup cannot miss. The copy makes
        // the result independent of the shared Table array.
        var enabled = new HashSet<string>(Table[variantNumber], StringComparer.OrdinalIgnoreCase);

        var overlay = Environment.GetEnvironmentVariable("ORDERFLOW_DEFECTS");
        // When set, the overlay replaces the variant's ids instead of adding to them, while Number
        // still reports the variant.
        if (!string.IsNullOrWhiteSpace(overlay))
        {
            var trimmed = overlay.Trim();
            // The keywords are matched case-insensitively after trimming, so " ALL " selects every
            // id in AllIds. Any other text is split on commas with blanks dropped: "d3, ,D12"
            // gives {d3, D12}. An id no property reads, such as "X9", is stored but has no effect.
            if (trimmed.Equals("all", StringComparison.OrdinalIgnoreCase))
                enabled = new HashSet<string>(AllIds, StringComparer.OrdinalIgnoreCase);
            else if (trimmed.Equals("none", StringComparison.OrdinalIgnoreCase))
                enabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            else
                enabled = new HashSet<string>(
                    trimmed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                    StringComparer.OrdinalIgnoreCase);
        }

        // Number comes from ORDERFLOW_VARIANT even when the overlay has replaced the table's ids.
        return new VariantOptions { Number = variantNumber, Enabled = enabled };
    }

    /// <summary>
    /// Supplies the full id list for the "all" overlay. Table, below it, is only read through
    /// FromEnvironment after both fields are initialised.
    /// </summary>
    public static readonly string[] AllIds =
        { "D1", "D2", "D3", "D4", "D5", "D6", "D7", "D8", "D9", "D10", "D11", "D12", "D13", "D14" };

    /// <summary>variant → its planted defects.</summary>
    private static readonly Dictionary<int, string[]> Table = new()
    {
        [1] = new[] { "D1", "D5", "D6", "D7", "D8", "D10", "D12", "D13", "D14" },
        [2] = new[] { "D1", "D2", "D3", "D6", "D7", "D9", "D10", "D12", "D14" },
        [3] = new[] { "D1", "D2", "D3", "D5", "D6", "D8", "D9", "D11", "D14" },
        [4] = new[] { "D1", "D3", "D4", "D5", "D6", "D8", "D11", "D12", "D13" },
        [5] = new[] { "D1", "D2", "D4", "D5", "D6", "D9", "D10", "D11", "D13" },
        [6] = new[] { "D1", "D3", "D5", "D6", "D9", "D11", "D12", "D13", "D14" },
        [7] = new[] { "D1", "D4", "D5", "D6", "D7", "D10", "D11", "D13", "D14" },
        [8] = new[] { "D1", "D2", "D3", "D4", "D5", "D7", "D9", "D10", "D12" },
        [9] = new[] { "D1", "D2", "D3", "D5", "D8", "D10", "D11", "D12", "D14" },
        [10] = new[] { "D1", "D2", "D3", "D6", "D8", "D10", "D11", "D12", "D14" },
        [11] = new[] { "D1", "D2", "D3", "D6", "D7", "D9", "D10", "D12", "D14" },
        [12] = new[] { "D1", "D3", "D4", "D6", "D8", "D9", "D11", "D12", "D13" },
        [13] = new[] { "D1", "D5", "D6", "D8", "D9", "D10", "D11", "D12", "D13" },
        [14] = new[] { "D1", "D2", "D4", "D5", "D10", "D11", "D12", "D13", "D14" },
        [15] = new[] { "D1", "D2", "D3", "D4", "D5", "D6", "D7", "D8", "D12" },
        [16] = new[] { "D1", "D3", "D6", "D7", "D8", "D11", "D12", "D13", "D14" },
        [17] = new[] { "D1", "D2", "D4", "D5", "D6", "D7", "D9", "D11", "D13" },
        [18] = new[] { "D1", "D4", "D5", "D6", "D7", "D8", "D10", "D12", "D14" },
        [19] = new[] { "D1", "D4", "D6", "D7", "D8", "D10", "D11", "D12", "D13" },
        [20] = new[] { "D1", "D4", "D5", "D6", "D7", "D8", "D9", "D12", "D13" },
        [21] = new[] { "D1", "D2", "D3", "D4", "D5", "D7", "D8", "D9", "D14" },
        [22] = new[] { "D1", "D3", "D4", "D5", "D6", "D7", "D11", "D12", "D13" },
        [23] = new[] { "D1", "D2", "D5", "D6", "D7", "D8", "D11", "D12", "D13" },
        [24] = new[] { "D1", "D2", "D3", "D5", "D6", "D8", "D9", "D11", "D13" },
        [25] = new[] { "D1", "D2", "D4", "D6", "D7", "D9", "D10", "D11", "D13" },
        [26] = new[] { "D1", "D3", "D5", "D6", "D8", "D10", "D12", "D13", "D14" },
        [27] = new[] { "D1", "D2", "D3", "D5", "D8", "D11", "D12", "D13", "D14" },
        [28] = new[] { "D1", "D2", "D3", "D6", "D8", "D9", "D10", "D11", "D13" },
        [29] = new[] { "D1", "D3", "D4", "D7", "D8", "D10", "D11", "D12", "D14" },
        [30] = new[] { "D1", "D2", "D3", "D5", "D6", "D9", "D10", "D11", "D13" },
    };
}
