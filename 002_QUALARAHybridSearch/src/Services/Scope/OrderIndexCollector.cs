/*
 * Turns shop orders, customers and addresses into search index documents of three types: "o" for
 * orders, "cu" for customers and "ad" for addresses. CreateWriterContextAsync loads languages,
 * published currencies and stores for the writer. CollectAsync counts the non-deleted orders and
 * hands a paging callback to IndexDataSegmenter, so orders are loaded and turned into documents
 * page by page through BuildOrderDocument. Customer and address documents, by contrast, are all
 * built before CollectAsync returns. Each of those two sets goes into a single-segment
 * SimpleSegmenter and is added as an extra index unit. Address documents are linked to an owner
 * through a lookup built from customer address books and from order billing and shipping ids.
 */
using System.Globalization;
using Smartstore.Core.Checkout.Orders;
using Smartstore.Core.Data;
using Smartstore.Core.Localization;
using Smartstore.Core.Search.Indexing;
using Smartstore.Scheduling;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using QUALARA.HybridSearch.Configuration;

namespace QUALARA.HybridSearch.Services.Scope
{
    /// <summary>
    /// Indexes ORDER + CUSTOMER data into the Smartstore OrderIndex (Lucene).
    /// Gives keyword/Exact keyword mode access to:
    ///   - Customer name, email, number
    ///   - Address (billing/shipping) name, street, city, zip, email, phone
    ///   - Order number, total, PO number, payment method
    ///   - Order items (product names, SKUs)
    ///
    /// Document types:
    ///   - doc_type="o"  → Order
    ///   - doc_type="cu" → Customer
    ///   - doc_type="ad" → Address (linked to customer via ownerid)
    /// </summary>
    public partial class OrderIndexCollector : IIndexCollector
    {
        private readonly HybridSearchSettings _settings;
        /// <summary>
        /// One context serves the paging callback and the eager customer and address queries, so
        /// the command timeout set in CollectAsync applies to all of them.
        /// </summary>
        private readonly SmartDbContext _db;
        private readonly ILogger<OrderIndexCollector> _logger;

        public OrderIndexCollector(
            SmartDbContext db,
            HybridSearchSettings settings,
            ILogger<OrderIndexCollector> logger)
        {
            _db = db;
            _settings = settings;
            _logger = logger;
        }

        public string Scope => "Order";

        public async Task<AcquireWriterContext> CreateWriterContextAsync(
            AcquirementReason reason,
            TaskExecutionContext taskContext,
            CancellationToken cancelToken = default)
        {
            // The lookups are read-only, so they are loaded without change tracking. Languages and
            // stores are sorted by DisplayOrder, and only published currencies are included.
            return new AcquireWriterContext(reason, cancelToken)
            {
                Languages = await _db.Languages.AsNoTracking().OrderBy(x => x.DisplayOrder).ToListAsync(cancelToken),
                Currencies = await _db.Currencies.AsNoTracking().Where(x => x.Published).ToListAsync(cancelToken),
                Stores = await _db.Stores.AsNoTracking().OrderBy(x => x.DisplayOrder).ToListAsync(cancelToken)
            };
        }

        public async Task<IndexCollectorResult> CollectAsync(
            AcquireWriterContext context,
            DateTime? lastIndexedUtc,
            int continueDocumentId)
        {
            var cancelToken = context.CancelToken;
            var batchSize = _settings.OrderIndexBatchSize > 0 ? _settings.OrderIndexBatchSize : 500;

            // This raises the timeout for every later command on this context, including the
            // unpaged full-table loads of customers and addresses below.
            _db.Database.SetCommandTimeout(TimeSpan.FromMinutes(5));

            // ---- Segment 1: Orders (with customer/address joins) ----
            var totalOrders = await _db.Orders.AsNoTracking()
                .Where(x => !x.Deleted)
                .CountAsync(cancelToken);

            // The Where(!Deleted) filter here must match the count query above, or the segmenter's
            // total would not fit the pages it fetches. Sorting by Id keeps skip/take paging
            // stable, so consecutive pages neither overlap nor drop rows while the data is
            // unchanged. AsSplitQuery sends the includes as separate SQL queries instead of one
            // wide join across the items and both addresses.
            var orderSegmenter = new IndexDataSegmenter(totalOrders, async (skip, take) =>
            {
                var orders = await _db.Orders.AsNoTracking()
                    .AsSplitQuery()
                    .Include(x => x.Customer)
                    .Include(x => x.BillingAddress).ThenInclude(a => a.Country)
                    .Include(x => x.ShippingAddress).ThenInclude(a => a.Country)
                    .Include(x => x.OrderItems).ThenInclude(oi => oi.Product)
                    .Where(x => !x.Deleted)
                    .OrderBy(x => x.Id)
                    .Skip(skip)
                    .Take(take)
                    .ToListAsync(cancelToken);

                // Each loaded order becomes exactly one IndexOperation. The cast makes the list's
                // element type the interface the segmenter expects.
                return orders.Select(order =>
                {
                    var doc = BuildOrderDocument(order);
                    return (IIndexOperation)new IndexOperation(doc);
                }).ToList();
            });

            // The flag is true only when lastIndexedUtc is null, that is, when no earlier run time
            // was passed in. The order segmenter is the main unit, and the customer and address
            // units are appended to it.
            var result = new IndexCollectorResult(orderSegmenter, lastIndexedUtc == null, 0);

            // ---- Segment 2: Customers ----
            var customerOps = await BuildCustomerOperationsAsync(cancelToken);
            // A unit is added only when at least one customer document exists, and it is tagged
            // "cu" to match the documents inside it.
            if (customerOps.Count > 0)
            {
                var customerSegmenter = new SimpleSegmenter(customerOps);
                result.ExtraIndexUnits.Add(new IndexDataUnit(customerSegmenter, "cu"));
            }

            // ---- Segment 3: Addresses (standalone, not just via orders) ----
            var addressOps = await BuildAddressOperationsAsync(cancelToken);
            if (addressOps.Count > 0)
            {
                var addressSegmenter = new SimpleSegmenter(addressOps);
                result.ExtraIndexUnits.Add(new IndexDataUnit(addressSegmenter, "ad"));
            }

            return result;
        }

        private IndexDocument BuildOrderDocument(Order order)
        {
            // The order's database Id becomes the document id, paired with type "o".
            var doc = new IndexDocument(order.Id, "o");

            // ---- Order fields ----
            doc.Add(new IndexField("ordernumber", order.OrderNumber ?? string.Empty).Analyze().Store());
            // The total is indexed twice. It goes in as a double cast from the decimal, and as a
            // stored string with two decimals in the invariant culture, so 1234.5 is stored as
            // "1234.50" whatever the server's culture.
            doc.Add(new IndexField("ordertotal", (double)order.OrderTotal));
            doc.Add(new IndexField("ordertotalstr", order.OrderTotal.ToString("F2", CultureInfo.InvariantCulture)).Store());
            // Each status is indexed as its numeric id for filtering. The enum name from ToString
            // is stored in a separate "str" field for display.
            doc.Add(new IndexField("orderstatus", order.OrderStatusId));
            doc.Add(new IndexField("orderstatusstr", order.OrderStatus.ToString()).Store());
            doc.Add(new IndexField("paymentstatus", order.PaymentStatusId));
            doc.Add(new IndexField("paymentstatusstr", order.PaymentStatus.ToString()).Store());
            doc.Add(new IndexField("shippingstatus", order.ShippingStatusId));
            doc.Add(new IndexField("shippingstatusstr", order.ShippingStatus.ToString()).Store());

            if (!string.IsNullOrWhiteSpace(order.PaymentMethodSystemName))
            {
                doc.Add(new IndexField("paymentmethod", order.PaymentMethodSystemName).Analyze().Store());
            }

            // ---- Customer fields (denormalized for fast keyword search) ----
            doc.Add(new IndexField("customerid", order.CustomerId).Store());

            // Customer is an included navigation that may be null. The null-conditional then
            // yields null, and the field is skipped.
            var customerName = order.Customer?.FullName;
            if (!string.IsNullOrWhiteSpace(customerName))
            {
                doc.Add(new IndexField("customername", customerName).Analyze().Store());
            }

            var customerEmail = order.Customer?.Email;
            if (!string.IsNullOrWhiteSpace(customerEmail))
            {
                doc.Add(new IndexField("customeremail", customerEmail).Analyze().Store());
            }

            // ---- Address fields ----
            if (order.BillingAddress != null)
            {
                var ba = order.BillingAddress;
                // Trim copes with a missing name part: FirstName "Ann" with a null LastName gives
                // "Ann " and then "Ann". If both parts are empty the result is "", and billingname
                // is not added.
                var fullName = $"{ba.FirstName} {ba.LastName}".Trim();
                if (!string.IsNullOrWhiteSpace(fullName))
                {
                    doc.Add(new IndexField("billingname", fullName).Analyze().Store());
                }
                if (!string.IsNullOrWhiteSpace(ba.City))
                {
                    doc.Add(new IndexField("billingcity", ba.City).Analyze().Store());
                }
                if (!string.IsNullOrWhiteSpace(ba.ZipPostalCode))
                {
                    doc.Add(new IndexField("billingzip", ba.ZipPostalCode).Analyze().Store());
                }
                if (!string.IsNullOrWhiteSpace(ba.Company))
                {
                    doc.Add(new IndexField("billingcompany", ba.Company).Analyze().Store());
                }
                // Trim(' ', ',') strips only separators at the ends, so gaps in the middle remain,
                // for example "Ann Lee, , 10115 Berlin" when Address1 is empty. If every part is
                // empty the text becomes "", and billingfull is still added, stored but not
                // analyzed.
                var fullText = $"{fullName}, {ba.Address1}, {ba.ZipPostalCode} {ba.City}".Trim(' ', ',');
                doc.Add(new IndexField("billingfull", fullText).Store());
            }

            // The shipping address gets only an analyzed city field plus the stored full-text
            // line. Name, zip and company are searchable only for the billing address.
            if (order.ShippingAddress != null)
            {
                var sa = order.ShippingAddress;
                if (!string.IsNullOrWhiteSpace(sa.City))
                {
                    doc.Add(new IndexField("shippingcity", sa.City).Analyze().Store());
                }
                var fullName = $"{sa.FirstName} {sa.LastName}".Trim();
                var fullText = $"{fullName}, {sa.Address1}, {sa.ZipPostalCode} {sa.City}".Trim(' ', ',');
                doc.Add(new IndexField("shippingfull", fullText).Store());
            }

            // ---- Order meta ----
            doc.Add(new IndexField("createdon", order.CreatedOnUtc));
            // The raw UTC timestamp is indexed for range use. The stored display string uses the
            // same UTC value without conversion.
            doc.Add(new IndexField("createdonstr", order.CreatedOnUtc.ToString("yyyy-MM-dd HH:mm")).Store());
            doc.Add(new IndexField("storeid", order.StoreId));

            // ---- Order items ----
            if (order.OrderItems != null && order.OrderItems.Count > 0)
            {
                // Product names come from the loaded Product, so items without one or with a blank
                // name are left out. Names are joined with spaces so the analyzer can split them
                // into terms.
                var productNames = string.Join(" ", order.OrderItems
                    .Where(oi => oi.Product != null)
                    .Select(oi => oi.Product.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n)));
                // SKUs are taken from the order item itself, not from the product, so an item
                // whose Product is null still contributes its SKU.
                var skus = string.Join(" ", order.OrderItems
                    .Where(oi => !string.IsNullOrWhiteSpace(oi.Sku))
                    .Select(oi => oi.Sku));

                if (!string.IsNullOrWhiteSpace(productNames))
                    doc.Add(new IndexField("productnames", productNames).Analyze().Store());
                if (!string.IsNullOrWhiteSpace(skus))
                    doc.Add(new IndexField("productskus", skus).Analyze().Store());

                // Serialize order items as delimited text for keyword display
                var itemsJson = string.Join(";;", order.OrderItems
                    .Where(oi => oi.Product != null)
                    .Select(oi => $"{oi.Product.Name}|{oi.Sku}|{oi.Quantity}|{oi.PriceInclTax.ToString("F2", CultureInfo.InvariantCulture)}"));
                // Each item with a loaded Product becomes "Name|Sku|Quantity|Price" and items are
                // joined with ";;", for example "Mug|M-1|2|9.90;;Cap|C-7|1|15.00". A null Sku
                // leaves an empty slot such as "Mug||2|9.90". The text is stored but not analyzed,
                // so it serves display rather than search.
                if (!string.IsNullOrWhiteSpace(itemsJson))
                    doc.Add(new IndexField("orderitems", itemsJson).Store());
            }

            // ---- Custom order attribute / PO number ----
            if (!string.IsNullOrWhiteSpace(order.PurchaseOrderNumber))
            {
                // The PO number is analyzed so that partial tokens of it can match, and it is
                // stored for display.
                doc.Add(new IndexField("ponumber", order.PurchaseOrderNumber).Analyze().Store());
            }

            return doc;
        }

        // ================================================================
        // Customer documents (standalone, not tied to orders)
        // ================================================================
        private async Task<List<IIndexOperation>> BuildCustomerOperationsAsync(CancellationToken cancelToken)
        {
            var ops = new List<IIndexOperation>();

            // All non-deleted, non-system customers are loaded in one query without paging. The
            // billing address is included only to supply the phone and city fields below.
            var customers = await _db.Customers.AsNoTracking()
                .AsSplitQuery()
                .Include(x => x.BillingAddress)
                .Where(c => !c.Deleted && !c.IsSystemAccount)
                .ToListAsync(cancelToken);

            foreach (var customer in customers)
            {
                // The customer Id becomes the document id with type "cu", just as orders use "o"
                // and addresses "ad".
                var doc = new IndexDocument(customer.Id, "cu");

                var fullName = customer.FullName;
                if (!string.IsNullOrWhiteSpace(fullName))
                    doc.Add(new IndexField("name", fullName).Analyze().Store());

                if (!string.IsNullOrWhiteSpace(customer.Email))
                    doc.Add(new IndexField("email", customer.Email).Analyze().Store());

                // Company, username and phone are analyzed but never stored, so they can be
                // matched in a search but cannot be read back from a hit.
                if (!string.IsNullOrWhiteSpace(customer.Company))
                    doc.Add(new IndexField("company", customer.Company).Analyze());

                if (!string.IsNullOrWhiteSpace(customer.CustomerNumber))
                    doc.Add(new IndexField("customernumber", customer.CustomerNumber).Analyze().Store());

                if (!string.IsNullOrWhiteSpace(customer.Username))
                    doc.Add(new IndexField("username", customer.Username).Analyze());

                if (customer.BillingAddress != null)
                {
                    if (!string.IsNullOrWhiteSpace(customer.BillingAddress.PhoneNumber))
                        doc.Add(new IndexField("phone", customer.BillingAddress.PhoneNumber).Analyze());

                    if (!string.IsNullOrWhiteSpace(customer.BillingAddress.City))
                        doc.Add(new IndexField("city", customer.BillingAddress.City).Analyze().Store());
                }

                // Active and createdon are added to every customer document, even when all the
                // text fields were skipped.
                doc.Add(new IndexField("active", customer.Active));
                doc.Add(new IndexField("createdon", customer.CreatedOnUtc));

                ops.Add(new IndexOperation(doc));
            }

            // The count logged here is the number of non-deleted, non-system customers loaded,
            // because each one yields a document.
            _logger.LogInformation("HybridSearch OrderIndex: Built {Count} customer documents.", ops.Count);
            return ops;
        }

        // ================================================================
        // Address documents (standalone, linked to customer via ownerid)
        // ================================================================
        private async Task<List<IIndexOperation>> BuildAddressOperationsAsync(CancellationToken cancelToken)
        {
            var ops = new List<IIndexOperation>();

            // Build owner lookup: address.Id -> (owner type, owner id)
            // We need customer-address relationships. Customer has BillingAddress/ShippingAddress/Addresses.
            var addressCustomerMap = new Dictionary<int, (string OwnerType, int OwnerId)>();

            // Owner links are filled in priority order using TryAdd, so the first entry for an
            // address wins: the customer address book first, then order billing, then order
            // shipping. For example, address 7 in customer 3's book that is also the billing
            // address of order 40 maps to ("customer", 3). For the "billing" and "shipping"
            // entries the owner id is an order id, not a customer id.
            var customerAddrs = await _db.Customers.AsNoTracking()
                .Where(c => !c.Deleted && !c.IsSystemAccount)
                .SelectMany(c => c.Addresses, (c, a) => new { CustomerId = c.Id, AddressId = a.Id })
                .ToListAsync(cancelToken);
            foreach (var ca in customerAddrs)
                addressCustomerMap.TryAdd(ca.AddressId, ("customer", ca.CustomerId));

            // Orders whose BillingAddressId is zero or less are excluded before they are
            // projected.
            var billingAddrs = await _db.Orders.AsNoTracking()
                .Where(o => !o.Deleted && o.BillingAddressId > 0)
                .Select(o => new { o.Id, o.BillingAddressId })
                .ToListAsync(cancelToken);
            foreach (var ba in billingAddrs)
                addressCustomerMap.TryAdd(ba.BillingAddressId, ("billing", ba.Id));

            // ShippingAddressId is nullable. Null rows are filtered out first, so .Value in the
            // projection always has a value.
            var shippingAddrs = await _db.Orders.AsNoTracking()
                .Where(o => !o.Deleted && o.ShippingAddressId != null && o.ShippingAddressId > 0)
                .Select(o => new { o.Id, ShippingAddressId = o.ShippingAddressId!.Value })
                .ToListAsync(cancelToken);
            foreach (var sa in shippingAddrs)
                addressCustomerMap.TryAdd(sa.ShippingAddressId, ("shipping", sa.Id));

            // Now load standalone addresses (Smartstore Address entity)
            var addresses = await _db.Addresses.AsNoTracking()
                .Include(a => a.Country)
                .ToListAsync(cancelToken);

            // Every row of the address table becomes a document, whether or not it has an owner.
            // Addresses missing from the lookup get no ownertype or ownerid fields.
            foreach (var addr in addresses)
            {
                var doc = new IndexDocument(addr.Id, "ad");

                var fullName = $"{addr.FirstName} {addr.LastName}".Trim();
                if (!string.IsNullOrWhiteSpace(fullName))
                    doc.Add(new IndexField("name", fullName).Analyze().Store());

                if (!string.IsNullOrWhiteSpace(addr.Company))
                    doc.Add(new IndexField("company", addr.Company).Analyze());

                // Both street lines are joined with a space and trimmed. An empty Address2 leaves
                // just Address1, and if both are empty the field is skipped.
                var street = $"{addr.Address1} {addr.Address2}".Trim();
                if (!string.IsNullOrWhiteSpace(street))
                    doc.Add(new IndexField("street", street).Analyze());

                if (!string.IsNullOrWhiteSpace(addr.City))
                    doc.Add(new IndexField("city", addr.City).Analyze().Store());

                if (!string.IsNullOrWhiteSpace(addr.ZipPostalCode))
                    doc.Add(new IndexField("zip", addr.ZipPostalCode).Analyze());

                if (!string.IsNullOrWhiteSpace(addr.Email))
                    doc.Add(new IndexField("email", addr.Email).Analyze().Store());

                if (!string.IsNullOrWhiteSpace(addr.PhoneNumber))
                    doc.Add(new IndexField("phone", addr.PhoneNumber).Analyze());

                if (addr.Country != null && !string.IsNullOrWhiteSpace(addr.Country.Name))
                    doc.Add(new IndexField("country", addr.Country.Name).Analyze());

                // Link to owner via ownerid
                if (addressCustomerMap.TryGetValue(addr.Id, out var owner))
                {
                    // ownertype is "customer", "billing" or "shipping", and it tells how to read
                    // ownerid: as a customer id for "customer", otherwise as an order id.
                    doc.Add(new IndexField("ownertype", owner.OwnerType).Store());
                    doc.Add(new IndexField("ownerid", owner.OwnerId).Store());
                }

                // createdon is added to every address document, like active and createdon on
                // customers.
                doc.Add(new IndexField("createdon", addr.CreatedOnUtc));

                ops.Add(new IndexOperation(doc));
            }

            _logger.LogInformation("HybridSearch OrderIndex: Built {Count} address documents.", ops.Count);
            return ops;
        }

        /// <summary>
        /// Serves a prebuilt list of operations as a single segment. TotalDocuments and SegmentSize
        /// are both the list count, the segment index stays 0, and GetCurrentSegmentAsync always
        /// returns the whole list.
        /// </summary>
        private class SimpleSegmenter : IIndexDataSegmenter
        {
            private readonly List<IIndexOperation> _ops;
            private bool _consumed;

            public SimpleSegmenter(List<IIndexOperation> ops) => _ops = ops;
            public int TotalDocuments => _ops.Count;
            public int SegmentSize => _ops.Count;
            public int CurrentSegmentIndex => 0;
            public Task<IEnumerable<IIndexOperation>> GetCurrentSegmentAsync() => Task.FromResult<IEnumerable<IIndexOperation>>(_ops);
            public bool ReadNextSegment()
            {
                // _consumed makes ReadNextSegment report a segment at most once. Every later call
                // returns false, so the list is never written twice.
                if (_consumed) return false;
                _consumed = true;
                // An empty list returns false even on the first call, so no segment is ever
                // presented.
                return _ops.Count > 0;
            }
        }
    }
}
