/*
 * Polls the Cyrorel REST API for approved order items, matches each one against the subscriber's
 * ordered rules, and for every matching rule either queues the item in SQLite or downloads its
 * files, writes control files and reports, and can change its workflow status. Process drives the
 * whole run. It fetches orders (one order for a SignalR trigger, plus any requeued items), runs
 * order integrations, applies rules through ProcessRule, and releases queued items whose
 * thresholds are met. It then finalises control files, strips the temporary extension from files,
 * and uploads the FTP-bound temp folders. The site, product and user caches are instance fields
 * that are never cleared, so they carry over between calls. _UsedTempPathsForRules and the
 * progress counters are reset at the start of each Process call. Progress and log text go out
 * through StatusChanged via RaiseEvent.
 */
using Ellalix.Cyrorel.Tools.AWI.Communication.Rest;
using Ellalix.Cyrorel.Tools.AWI.ControlFiles;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.IntegrationFiles;
using Ellalix.Cyrorel.Tools.AWI.Properties;
using Ellalix.Cyrorel.Tools.AWI.Util;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;


namespace Ellalix.Cyrorel.Tools.AWI.Core
{
    public class ProcessItems
    {
        #region Event

        /// <summary>
        /// Raised for every progress or log line. Handlers receive the current item index, the
        /// total, a short status text and a message that RaiseEvent has timestamped.
        /// </summary>
        public event EventHandler<StatusChangeEventArgs> StatusChanged;

        #endregion

        #region Vars
        /// <summary>
        /// Rules of the current subscriber, sorted by their Order value and reloaded at the start
        /// of each Process call. Every item walks them in that order, so position decides which
        /// rule can stop later rules from matching.
        /// </summary>
        private IList<Rule> rules;
        /// <summary>
        /// Lookup caches keyed by id. The first request for an id goes to the API and later
        /// requests reuse the stored object. Nothing removes entries, so data fetched once is
        /// reused by later items and by later Process calls on this instance.
        /// </summary>
        private readonly List<Site> siteCache = new List<Site>();
        private readonly List<ProductData> productCache = new List<ProductData>();
        private readonly List<UserInfo> userCache = new List<UserInfo>();
        /// <summary>
        /// Progress counters copied into every StatusChangeEventArgs. _currentItem is 1-based while
        /// the main loop runs and keeps its last value during the queue and upload phases.
        /// </summary>
        private int _currentItem;
        private int _totalItems;
        /// <summary>
        /// Suffix carried by files while they are still being written. FilesRename later moves each
        /// such file to the same name without it, so only finished files appear under their final
        /// names.
        /// </summary>
        private readonly string EXT = ".tempAWI";
        #endregion

        #region private property
        /// <summary>
        /// Maps each temp folder that ProcessRule created for FTP delivery to the profile it must
        /// be uploaded with. Keys are new GUID folder paths. The end of Process uploads every
        /// folder in the map and then deletes it.
        /// </summary>
        private Dictionary<string, FtpProfile> _UsedTempPathsForRules { get; set; }


        #endregion

        #region virtual

        /// <summary>
        /// Protected and virtual so a subclass can intercept status messages. Handlers run only
        /// when at least one is attached, so raising with no subscribers does nothing.
        /// </summary>
        protected virtual void OnStatusChanged(StatusChangeEventArgs e)
        {
            if (this.StatusChanged != null)
                this.StatusChanged(this, e);
        }


        #endregion


        #region Public Methods        

        /// <summary>
        /// Runs one full processing pass. When signalR is true, orderNumber must have a value. A
        /// SignalRCache row for that order serves as a marker: the call returns at once if the row
        /// already exists or the insert fails, so overlapping triggers for the same order do not
        /// both run. The marker is removed when the run ends or finds no items.
        /// </summary>
        public void Process(int? orderNumber = null, int? orderItemSeq = null, bool signalR = false)
        {
            _currentItem = 0;
            // Placeholder total shown in progress events until the real item count is known after
            // the item lists are built.
            _totalItems = 100;

            // One id per run. It is passed to every control file generator and to
            // ExecutionFinished, and it appears in the start and finish messages so log lines of
            // one run can be grouped.
            var executionId = Guid.NewGuid();
            // Items in any of these workflow stages are left out of processing. Requeued items in
            // these stages are listed in a message instead.
            var invalidStatuses = new[]
            {
                WorkflowStageMeaning.EstimateClarification,
                WorkflowStageMeaning.EstimateRequest,
                WorkflowStageMeaning.OrderCancelled
            };

            // ProcessedItem rows flagged Requeue for the current subscriber, for example items set
            // aside earlier because another item of their order still had a pending eDoc.
            var requeuedItems = Util.SQLiteUtils.GetInstance().Table<ProcessedItem>().Where(x => x.Requeue == true && x.SubscriberID == ApplicationContext.CurrentSubscriberSettings.SubscriberID).ToList();
            var orders = new List<OrderInfo>();
            var requeuedOrders = new List<OrderInfo>();
            PagedResult<OrderInfo> response = new PagedResult<OrderInfo>();

            // Page size for every GetOrderData call in this run, including the re-fetch of queued
            // orders.
            var numberOfOrdersToFetch = Settings.Default.NumberOfOrdersToFetch;
            var mappedControlFiles = new List<RuleControlFile>();
            var page = 1;
            Site site = null;
            // Reset per run so the upload phase only sees temp folders created by this call.
            _UsedTempPathsForRules = new Dictionary<string, FtpProfile>();

            if (signalR)
            {
                // Count zero means no other run has claimed this order yet. The insert then claims
                // it, and an insert failure is treated like an existing claim.
                if (Util.SQLiteUtils.GetInstance().Table<SignalRCache>().Count(x => x.OrderNumber == orderNumber.Value) == 0)
                {
                    try
                    {
                        Util.SQLiteUtils.GetInstance().Insert(new SignalRCache { OrderNumber = orderNumber.Value, Date = DateTime.Now });
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }

            }
            // Sorted by Order so that, in the rule loop below, a matching rule without
            // AllowSubsequetRules ends evaluation before any rule placed after it.
            rules = Util.SQLiteUtils.GetInstance().Table<Rule>().Where(x => x.SubscriberID == ApplicationContext.CurrentCustomerInfo.SubscriberID).OrderBy(r => r.Order).ToList();


            RaiseEvent(Resources.MessageFetchingItems, Resources.MessageFetchingItems + (signalR ? Resources.CyrorelSignal + " Order: " + orderNumber.Value.ToString() : ""));

            // A fresh fetch happens when nothing is requeued or the call is a SignalR trigger.
            // With requeued items pending and no trigger, orders stays empty and only the requeued
            // orders fetched below are processed.
            if (requeuedItems.Count() == 0 | signalR)
            {
                if (orderNumber.HasValue)
                {
                    // With orderNumber set, the first page is filtered to that order. The first
                    // response also supplies TotalPages for the loop below.
                    response = CyrorelRestAPI.GetOrderData(DateTime.UtcNow, page, numberOfOrdersToFetch, orderNumber.Value);
                }
                else
                {
                    response = CyrorelRestAPI.GetOrderData(DateTime.UtcNow, page, numberOfOrdersToFetch);
                }
                orders.AddRange(response.Items);

                // Remaining pages are fetched one by one after page 1. For example, TotalPages 3
                // adds requests for pages 2 and 3, and all items are appended to the same list.
                if (response.TotalPages > 1)
                {
                    while (page < response.TotalPages)
                    {
                        page++;
                        orders.AddRange(CyrorelRestAPI.GetOrderData(DateTime.UtcNow, page, numberOfOrdersToFetch).Items);
                    }
                }
            }

            // Requeued rows are grouped by order number, and orders that the fetch above already
            // returned are not fetched twice. Each other order is fetched with a window starting
            // one day before its stored OrderDate and ending now.
            foreach (var itemsOfOrder in requeuedItems.GroupBy(x => x.OrderNumber))
            {
                if (!orders.Any(o => o.OrderNumber == itemsOfOrder.Key))
                {
                    var requeuedOrderDate = requeuedItems.FirstOrDefault(x => x.OrderNumber == itemsOfOrder.Key).OrderDate;
                    var ordersToAdd = CyrorelRestAPI.GetOrderData(requeuedOrderDate.AddDays(-1), DateTime.UtcNow, page, numberOfOrdersToFetch, itemsOfOrder.Key).Items;
                    if (ordersToAdd != null)
                    {
                        requeuedOrders.AddRange(ordersToAdd);
                    }
                }
            }

            // With nothing fetched, the run reports that no items were found and ends early. The
            // SignalR marker is removed first so that a later trigger for the same order can run.
            if (orders.Count > 0 || requeuedOrders.Count() > 0)
            {
                RaiseEvent(Resources.MessageFetchingItems, Resources.ItemsAcquiredInitiatingProcessID + " " + executionId.ToString().ToUpper());
            }
            else
            {
                RaiseEvent(Resources.MessageFetchingItems, Resources.NoItemsFound);
                if (signalR) Util.SQLiteUtils.GetInstance().Table<SignalRCache>().Delete(x => x.OrderNumber == orderNumber.Value);
                return;
            }

            // Flat list of items to process. The fresh-order items come first, then the requeued
            // ones, and each part is sorted by order number and then by site id descending.
            var items = new List<OrderInfoItem>();

            // Every approved item of the freshly fetched orders whose stage is not in
            // invalidStatuses.
            items.AddRange((from o in orders from x in o.OrderItems orderby o.OrderNumber, o.SiteID descending where invalidStatuses.Contains(x.StatusMeaning) == false && x.IsApproved select x));

            if (requeuedOrders.Count > 0)
            {
                // Joins each requeued order's items to the requeued rows by sequence and order id
                // to find those now in an invalid stage. They are only reported and are left out
                // of items.
                var invalidItems = from o in requeuedOrders from x in o.OrderItems from y in requeuedItems orderby o.OrderNumber, o.SiteID descending where x.Seq == y.ItemSequence && x.OrderID == Guid.Parse(y.OrderId) && invalidStatuses.Contains(x.StatusMeaning) && x.IsApproved select x;
                if (invalidItems != null && invalidItems.Any())
                {
                    // Builds one text entry per invalid item, such as "1001 - 2 (<status>)",
                    // joined by commas.
                    var invalidList = string.Join(",", invalidItems.Select(x => string.Format("{0} - {1} ({2})", requeuedOrders.First(a => a.OrderID == x.OrderID).OrderNumber, x.Seq, x.Status)));
                    RaiseEvent(Resources.MessageFetchingItems, Resources.InvalidItems + invalidList);
                }
                // Requeued orders are added to orders so that the per-item lookup by OrderID below
                // finds them.
                orders.AddRange(requeuedOrders);
                // Only the requeued items themselves are taken from these orders, not every item
                // of the order, and invalid stages and unapproved items are again excluded.
                items.AddRange((from o in requeuedOrders from x in o.OrderItems from y in requeuedItems orderby o.OrderNumber, o.SiteID descending where x.Seq == y.ItemSequence && x.OrderID == Guid.Parse(y.OrderId) && invalidStatuses.Contains(x.StatusMeaning) == false && x.IsApproved select x));
            }

            _totalItems = items.Count();
            // Throttles API traffic. Before each item, if less than one second has passed since
            // the previous item started, the loop sleeps two seconds. The stopwatch has not run
            // before the first item, so the first item always waits two seconds.
            Stopwatch sw = new Stopwatch();
            for (var i = 0; i < _totalItems; i++)
            {
                if (sw.ElapsedMilliseconds < 1000)
                {
                    Thread.Sleep(2000);
                }
                sw.Reset();
                sw.Start();

                _currentItem = i + 1;


                RaiseEvent(Resources.MessageFetchingItems, string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems));
                var item = items[i];
                // The item id is the key of ProcessedItem. A row found here means the item was
                // handled or requeued earlier.
                var processedItem = SQLiteUtils.GetInstance().Table<ProcessedItem>().SingleOrDefault(x => x.Id == item.ItemId.ToString());


                // An item with a row that is not flagged Requeue was handled in an earlier run. It
                // is reported with its order, sequence and processing time and then skipped.
                if (processedItem != null && processedItem.Requeue != true)
                {
                    RaiseEvent(Resources.MessageFetchingItems,
                        string.Format(Resources.AlreadyProcessed, processedItem.OrderNumber,
                            processedItem.ItemSequence, processedItem.Date.ToString("g")));
                    continue;
                }

                // Finds the parent order among fresh and requeued orders by OrderID.
                var order = orders.First(o => o.OrderID == item.OrderID);

                // The whole order is held back while any approved, non-denied item in a valid
                // stage has an eDoc session but no production files yet. The current item is
                // recorded with Requeue true so a later run fetches its order again through the
                // requeue path. An existing row is left as it is, still requeued.
                if (order.OrderItems.Where(oi => oi.EDocInfo != null && !oi.IsDenied && !invalidStatuses.Contains(oi.StatusMeaning) && (oi.IsApproved || oi.IsApprovedWithModifications) && oi.EDocInfo.EdocSession != Guid.Empty && !oi.Files.ProductionFiles.Any()).Any())
                {
                    RaiseEvent(Resources.MessageFetchingItems, string.Format(Resources.PendingEdoc, order.OrderNumber));
                    if (processedItem == null)
                    {
                        processedItem = new ProcessedItem
                        {
                            Id = item.ItemId.ToString(),
                            SubscriberID = ApplicationContext.CurrentCustomerInfo.SubscriberID,
                            OrderId = item.OrderID.ToString(),
                            OrderNumber = order.OrderNumber,
                            ItemSequence = item.Seq,
                            Date = DateTime.Now,
                            Requeue = true,
                            OrderDate = order.OrderDate,
                            ItemName = item.ItemName,
                            ProductName = item.ProductName
                        };
                        Util.SQLiteUtils.GetInstance().Insert(processedItem);
                    }
                    continue;
                }

                if (order == null || order.OrderItems == null || order.OrderItems.Length == 0)
                {
                    RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), "");
                }

                var orderID = order.OrderID.ToString();
                // Integrations of the current subscriber. The loop below runs each of them once
                // for every item that reaches this point, so an order with three items feeds the
                // same integration three times.
                var integrations =
                    SQLiteUtils.GetInstance()
                               .Table<Integration>()
                               .Where(r => r.SubscriberID == ApplicationContext.CurrentCustomerInfo.SubscriberID);

                #region get site info

                // The site variable carries over from the previous item, so an API or cache lookup
                // happens only when the site id changes. New sites are added to siteCache for
                // later items and runs.
                if (site == null || site.SiteId != order.SiteID)
                {
                    if (!siteCache.Any(x => x.SiteId == order.SiteID))
                    {
                        site = CyrorelRestAPI.GetSiteInfo(order.SiteID);
                        siteCache.Add(site);
                    }
                    else
                    {
                        site = siteCache.First(x => x.SiteId == order.SiteID);
                    }
                }

                #endregion

                #region get product info

                ProductData product = null;
                UserInfo userInfo = null;

                // Product and buyer details come from the caches or the API. If either lookup
                // throws, the failure is reported and stored as an Error row, and the item is
                // skipped without writing a ProcessedItem row for it.
                try
                {
                    RaiseEvent("", string.Format(Resources.ProductInformation, item.ProductName, order.OrderNumber, item.Seq));
                    if (!productCache.Any(x => x.ProductId == item.ProductId))
                    {
                        product = CyrorelRestAPI.GetProduct(order.SiteDomain, item.ProductId);
                        productCache.Add(product);
                    }
                    else
                    {
                        product = productCache.First(x => x.ProductId == item.ProductId);
                    }

                    // Buyer details feed the UserProfileAttributeKeyMatches rule type below.
                    if (!userCache.Any(x => x.UserId == order.OrderedBy.UserId))
                    {
                        userInfo = CyrorelRestAPI.GetUserInfo(order.OrderedBy.UserId, order.SiteDomain);
                        userCache.Add(userInfo);
                    }
                    else
                    {
                        userInfo = userCache.First(x => x.UserId == order.OrderedBy.UserId);
                    }
                }
                catch (Exception ex)
                {
                    RaiseEvent("", string.Format(Resources.FailedObtainInformation, order.OrderNumber, item.Seq, item.ProductName));
                    Exception e = new Exception(string.Format(Resources.FailedObtainInformation, order.OrderNumber, item.Seq, item.ProductName), ex);
                    Util.SQLiteUtils.GetInstance().Insert(new Error(e));
                    continue;
                }

                #endregion

                #region process order

                foreach (var integration in integrations)
                {
                    // alreadyProcessed only decides whether the record below is updated or
                    // inserted. The integration file is generated either way.
                    var alreadyProcessed = Util.SQLiteUtils.GetInstance().Table<ProcessedOrderForIntegration>().Where(p => p.IntegrationID == integration.Id && p.OrderId == orderID).Count() > 0;

                    IIntegrationFileGenerator integrationFileGenerator = null;
                    // Only these two integration types have generators. Any other type leaves the
                    // generator null, and the integration is passed over for this item.
                    switch (integration.Type)
                    {
                        case IntegrationFileType.ePace:
                            {
                                integrationFileGenerator = new PaceIntegrationFileGenerator();
                                break;
                            }
                        case IntegrationFileType.Printmatics:
                            {
                                integrationFileGenerator = new PrintmaticsIntegrationFileGenerator();
                                break;
                            }
                    }

                    if (integrationFileGenerator != null)
                    {
                        try
                        {
                            // The integration supplies a base file name for the order, and
                            // DestinationPath is prepended. The generator receives the path
                            // without an extension.
                            var fileNameNoExtension = integration.GetFileNameForOrder(order);
                            fileNameNoExtension = Path.Combine(integration.DestinationPath, fileNameNoExtension);
                            RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), string.Format(Resources.MessageProcessingIntegrationFile, integration.Type.GetDescription(), fileNameNoExtension));
                            integrationFileGenerator.GenerateFileForOrder(order, site, product, fileNameNoExtension);

                            var integrationProcessed = new ProcessedOrderForIntegration
                            {
                                Date = DateTime.UtcNow,
                                IntegrationID = integration.Id,
                                OrderId = order.OrderID.ToString()
                            };
                            if (alreadyProcessed)
                            {
                                Util.SQLiteUtils.GetInstance().Update(integrationProcessed);
                            }
                            else
                            {
                                Util.SQLiteUtils.GetInstance().Insert(integrationProcessed);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed integration is stored as an Error row, and the loop moves
                            // on to the next integration and then to the rules.
                            Util.SQLiteUtils.GetInstance().Insert(new Error(ex));
                        }
                    }
                }

                #endregion

                #region add response obj

                // Recorded before the object below is created, so that later code knows whether to
                // insert a new row or update an existing one.
                var isNewItem = processedItem == null;
                if (processedItem == null)
                {
                    // The object is built in memory here and only saved further down. A match on a
                    // queuing rule or on no rule leaves it unsaved.
                    processedItem = new ProcessedItem()
                    {
                        Id = item.ItemId.ToString(),
                        SubscriberID = ApplicationContext.CurrentCustomerInfo.SubscriberID,
                        OrderId = item.OrderID.ToString(),
                        OrderNumber = order.OrderNumber,
                        ItemSequence = item.Seq
                    };
                }
                else
                {
                    Console.WriteLine("Processing requeued item...");
                }

                #endregion

                var matchedRules = new List<Rule>();

                #region check rules

                foreach (var rule in rules)
                {

                    #region process rule


                    Rule ruleResult = null;
                    Regex valueRegex = null;

                    // Every rule type except CatchAll compiles ValueMatches case-insensitively. An
                    // invalid pattern is reported with the rule name and then thrown, and in this
                    // loop the exception leaves Process itself.
                    if (rule.Type != RuleType.CatchAll)
                    {
                        try
                        {
                            valueRegex = new Regex(rule.ValueMatches, RegexOptions.IgnoreCase);
                        }
                        catch
                        {
                            RaiseEvent("", string.Format(Resources.InvalidRuleValueMatchExpression + " '" + rule.Name + "'"));
                            throw new Exception(Resources.InvalidRuleValueMatchExpression + " '" + rule.Name + "'");
                        }
                    }

                    switch (rule.Type)
                    {
                        case RuleType.CatchAll:
                            {
                                ruleResult = rule;
                                break;
                            }
                        // The rule matches on the site name or any of its domains, with a null
                        // name treated as empty. Regex.IsMatch is unanchored, so the pattern
                        // "shop" matches any name or domain containing "shop" unless the rule uses
                        // ^ and $.
                        case RuleType.SiteNameOrUrlMatches:
                            if (valueRegex.IsMatch(site.SiteName ?? "") ||
                                site.SiteDomains.Any(x => valueRegex.IsMatch(x.Domain)))
                            {
                                ruleResult = rule;
                            }

                            break;
                        case RuleType.ProductNameOrUrlMatches:
                            // A null product name or URL is matched as an empty string, so a
                            // pattern such as ".*" still matches.
                            if (valueRegex.IsMatch(item.ProductName ?? "") || valueRegex.IsMatch(item.ProductUrl ?? ""))
                            {
                                ruleResult = rule;
                            }

                            break;
                        case RuleType.BuyerUserNameOrEmailMatches:
                            // The rule matches on the buyer's login or email, each treated as
                            // empty when null.
                            if (valueRegex.IsMatch(order.OrderedBy.Login ?? "") ||
                                valueRegex.IsMatch(order.OrderedBy.Email ?? ""))
                            {
                                ruleResult = rule;
                            }

                            break;
                        // The key pattern and the value pattern must both match the same
                        // attribute. Item pricing attributes are checked first, and product
                        // attributes only when none of those matched.
                        case RuleType.ProductAttributeKeyMatches:
                            Regex keyRegex = null;
                            try
                            {
                                keyRegex = new Regex(rule.KeyMatches, RegexOptions.IgnoreCase);
                            }
                            catch
                            {
                                RaiseEvent("", string.Format(Resources.InvalidRuleKeyMatchExpression + " '" + rule.Name + "'"));
                                throw new Exception(Resources.InvalidRuleKeyMatchExpression + " '" + rule.Name + "'");
                            }
                            if (item.PricingParameters != null && item.PricingParameters.Attributes != null)
                            {

                                foreach (var attr in item.PricingParameters.Attributes)
                                {
                                    // Attribute values can be of any type, so they are converted
                                    // to strings before matching.
                                    if (valueRegex.IsMatch(Convert.ToString(attr.Value ?? "")) && keyRegex.IsMatch(Convert.ToString(attr.Key)))
                                    {
                                        ruleResult = rule;
                                        break;
                                    }
                                }
                            }

                            if (ruleResult == null && product != null && product.Attributes != null)
                            {
                                foreach (var attr in product.Attributes)
                                {
                                    if (valueRegex.IsMatch(attr.AttributeValue ?? "") &&
                                        keyRegex.IsMatch(attr.AttributeName))
                                    {
                                        ruleResult = rule;
                                        break;
                                    }
                                }
                            }

                            break;
                        // Uses the buyer details fetched above. As with product attributes, the
                        // field name and the field value must match within one field.
                        case RuleType.UserProfileAttributeKeyMatches:

                            Regex profileKeyRegex = null;
                            try
                            {
                                profileKeyRegex = new Regex(rule.KeyMatches, RegexOptions.IgnoreCase);
                            }
                            catch
                            {
                                RaiseEvent("", string.Format(Resources.InvalidRuleKeyMatchExpression + " '" + rule.Name + "'"));
                                throw new Exception(Resources.InvalidRuleKeyMatchExpression + " '" + rule.Name + "'");
                            }
                            if (userInfo.UserCustomProfileFields != null && userInfo.UserCustomProfileFields.Any())
                            {
                                foreach (var attr in userInfo.UserCustomProfileFields)
                                {
                                    if (valueRegex.IsMatch(Convert.ToString(attr.AttributeValue ?? "")))
                                    {
                                        if (profileKeyRegex.IsMatch(Convert.ToString(attr.AttributeName ?? "")))
                                        {
                                            ruleResult = rule;
                                            break;
                                        }
                                    }
                                }
                            }

                            break;
                        case RuleType.PrinterLocationMatches:

                            // The rule matches only when the order has a PrintLocation. The
                            // pattern is then applied to LocationCode, treated as empty when null.
                            if (order.PrintLocation != null && valueRegex.IsMatch(order.LocationCode ?? ""))
                            {
                                ruleResult = rule;
                            }
                            break;

                        // An unknown rule type never matches, and evaluation moves on to the next
                        // rule.
                        default:
                            continue;
                    }

                    // A matched rule without AllowSubsequetRules ends evaluation. With rules A
                    // (allowing later rules), B (not allowing) and C, an item matching A and B
                    // gets [A, B], and C is not checked. A CatchAll rule always matches, so one
                    // without the flag ends the list.
                    if (ruleResult != null)
                    {
                        matchedRules.Add(ruleResult);
                        if (!ruleResult.AllowSubsequetRules)
                            break;
                    }

                    #endregion

                }

                // With no match, nothing is written for the item, and a requeued row keeps its
                // flag.
                if (!matchedRules.Any())
                {
                    RaiseEvent("", string.Format(Resources.NoRuleMatch, order.OrderNumber, item.Seq, item.ProductName));
                    continue;
                }
                else
                {
                    foreach (var rule in matchedRules)
                    {
                        // A queuing rule stores a PendingItem per item and rule instead of
                        // downloading now. The queue phase below releases it when the rule's
                        // threshold or schedule is met.
                        if (rule.EnableQueuing)
                        {
                            var pendingItem =
                            SQLiteUtils.GetInstance()
                              .Table<PendingItem>().SingleOrDefault(x => x.OrderItemId == item.ItemId.ToString() && x.RuleId == rule.Id);
                            if (pendingItem == null)
                            {
                                var id = item.ItemId.ToString();
                                // Other rules that have already queued this item are listed by
                                // name in the message.
                                var queued = SQLiteUtils.GetInstance().Table<PendingItem>().Where(x => x.OrderItemId == id).ToArray();
                                if (queued != null && queued.Any())
                                {
                                    var ruleNames = new StringBuilder();
                                    foreach (var row in queued)
                                    {
                                        var r = SQLiteUtils.GetInstance().Table<Rule>().SingleOrDefault(x => x.Id == row.RuleId);
                                        ruleNames.Append(r.Name + ",");
                                    }
                                    // The names are joined with a trailing comma, which is cut off
                                    // here, so "A,B," becomes "A,B".
                                    RaiseEvent("", string.Format(Resources.QueuingItemOrderRuleDuplicated, ruleNames.ToString().Remove(ruleNames.ToString().LastIndexOf(",")), item.Seq, order.OrderNumber, rule.Name));
                                }
                                else
                                {
                                    RaiseEvent("", string.Format(Resources.QueuingItemOrderRule, item.Seq, order.OrderNumber, rule.Name));
                                }
                                pendingItem = new PendingItem
                                {
                                    Date = DateTime.Now,
                                    OrderId = item.OrderID.ToString(),
                                    OrderItemId = item.ItemId.ToString(),
                                    OrderNumber = order.OrderNumber,
                                    OrderItemSeq = item.Seq,
                                    OrderDate = order.OrderDate,
                                    RuleId = rule.Id,
                                    Quantity = item.Quantity,
                                    SubscriberId = ApplicationContext.CurrentCustomerInfo.SubscriberID
                                };
                                Util.SQLiteUtils.GetInstance().Insert(pendingItem);

                            }
                            // An existing row loses its Requeue flag here so that it is not
                            // fetched again through the requeue path. For a new item no row is
                            // written yet, and the queue phase creates it on release.
                            if (!isNewItem)
                            {
                                processedItem.Requeue = false;
                                processedItem.DownloadedToPath = string.IsNullOrEmpty(processedItem.DownloadedToPath) ? "/" : processedItem.DownloadedToPath;
                                Util.SQLiteUtils.GetInstance().Update(processedItem);
                            }
                        }
                        else
                        {
                            // A non-queuing rule runs at once. A returned control file generator
                            // is kept so its file can be finalised once, after all items.
                            var controlFileGenerator = ProcessRule(executionId, item, order, rule, product, site);
                            if (controlFileGenerator != null)
                            {
                                mappedControlFiles.Add(new RuleControlFile()
                                {
                                    Control = controlFileGenerator,
                                    Rule = rule
                                });
                            }

                            #region save processed item

                            // The same object is filled for every matched rule, so after several
                            // rules RuleName and DownloadedToPath hold the values of the last rule
                            // saved.
                            processedItem.Date = DateTime.Now;
                            processedItem.ItemSequence = item.Seq;
                            processedItem.Requeue = false;
                            processedItem.RuleName = rule.Name;
                            processedItem.DownloadedToPath = string.IsNullOrEmpty(rule.DestinationPathShow) ? "/" : rule.DestinationPathShow;
                            processedItem.OrderDate = order.OrderDate;
                            processedItem.ProductName = item.ProductName;
                            processedItem.ItemName = item.ItemName;
                            processedItem.Id = item.ItemId.ToString();

                            // Checks the table again before inserting so that a second row with
                            // the same Id is not added.
                            if (isNewItem)
                            {
                                var existing =
                          SQLiteUtils.GetInstance().Table<ProcessedItem>().FirstOrDefault(x => x.Id == processedItem.Id);
                                if (existing != null)
                                {
                                    continue;
                                }
                                Util.SQLiteUtils.GetInstance()
                                               .Insert(processedItem);

                            }
                            else
                            {
                                Util.SQLiteUtils.GetInstance()
                                               .Update(processedItem);

                            }
                            #endregion

                            #region finalize control file

                            // Passes the control file options and order name, both expanded by
                            // Rule.NameParser for this order and item at the current UTC time.
                            if (controlFileGenerator != null)
                            {
                                RaiseEvent("", Resources.FinalizingControlFileForItem + " " + order.OrderNumber + "-" + item.Seq);
                                controlFileGenerator.OrderItemProcessed(order, item, Rule.NameParser(order, item, product, DateTime.UtcNow, null, rule.ControlFileOptions), Rule.NameParser(order, item, product, DateTime.UtcNow, null, rule.ControlFileOrderName));
                            }

                            #endregion
                        }
                    }

                    GC.Collect();
                    sw.Stop();
                }

                #endregion


            }

            #region process queued items

            // Queue phase: the subscriber's pending rows are grouped by rule, and each group is
            // released only when its rule's release condition holds.
            var queue = SQLiteUtils.GetInstance().Table<PendingItem>().Where(x => x.SubscriberId == ApplicationContext.CurrentSubscriberSettings.SubscriberID).ToList();
            foreach (var groupedItemsByRule in queue.GroupBy(x => x.RuleId))
            {

                // A deleted rule yields null here, leaves processQueue false, and keeps its
                // pending rows in the table.
                var rule = SQLiteUtils.GetInstance().Table<Rule>().ToList().FirstOrDefault(x => x.Id == groupedItemsByRule.Key);

                bool processQueue = false;
                if (rule != null)
                    if (rule.EnableQueuing)
                    {
                        switch (rule.ReleaseType)
                        {
                            // Releases when the number of pending rows reaches MininumThreshold or
                            // the oldest row is older than MaxHoldHours. With threshold 5 and 3
                            // rows, the oldest 30 hours old and MaxHoldHours 24, the group is
                            // released.
                            case QueuingReleaseType.NumberOfUniqueJobs:

                                var firstDateNU = groupedItemsByRule.OrderBy(x => x.Date).First().Date;

                                if (groupedItemsByRule.Count() >= rule.MininumThreshold || (DateTime.Now.Subtract(firstDateNU).TotalHours > rule.MaxHoldHours))
                                {
                                    processQueue = true;
                                }
                                break;
                            // The same as above, but the threshold is the summed Quantity.
                            // Quantities 400 and 700 against a threshold of 1000 give 1100 and
                            // release the group.
                            case QueuingReleaseType.TotalQuantity:
                                var firstDateQ = groupedItemsByRule.OrderBy(x => x.Date).First().Date;

                                if (groupedItemsByRule.Sum(x => x.Quantity) >= rule.MininumThreshold || (DateTime.Now.Subtract(firstDateQ).TotalHours > rule.MaxHoldHours))
                                {
                                    processQueue = true;
                                }
                                break;
                            // Releases only by age, using the oldest pending row.
                            case QueuingReleaseType.Hours:
                                var firstDateH = groupedItemsByRule.OrderBy(x => x.Date).First().Date;

                                if ((DateTime.Now.Subtract(firstDateH).TotalHours > rule.MaxHoldHours))
                                {
                                    processQueue = true;
                                }
                                break;
                            // TimePicker holds ticks after midnight. A value of 14 hours,
                            // 504,000,000,000 ticks, releases on every run after 14:00 local time.
                            // A null TimePicker counts as midnight.
                            case QueuingReleaseType.Daily:

                                if (DateTime.Now > DateTime.Now.Date.AddTicks(rule.TimePicker.GetValueOrDefault()))
                                {
                                    processQueue = true;
                                }

                                break;

                            // Releases on every run during the whole matching weekday, at any time
                            // of day.
                            case QueuingReleaseType.Weekly:

                                if (DateTime.Now.DayOfWeek == rule.DayOfWeek)
                                {
                                    processQueue = true;
                                }

                                break;
                            // DayPicker is capped at the month's length, so 31 releases on the
                            // 30th in a 30-day month. A null DayPicker becomes 0 and never equals
                            // a day. On the matching day the time check works as for Daily.
                            case QueuingReleaseType.Monthly:
                                var daysInMonth = DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month);

                                if (DateTime.Now.Day == Math.Min(rule.DayPicker.GetValueOrDefault(), daysInMonth))
                                {
                                    if (DateTime.Now > DateTime.Now.Date.AddTicks(rule.TimePicker.GetValueOrDefault()))
                                    {
                                        processQueue = true;
                                    }
                                }
                                break;
                        }
                    }
                    else
                    {
                        // A rule that no longer has queuing enabled releases its pending rows on
                        // the next run.
                        processQueue = true;
                    }


                if (processQueue)
                {
                    var ordersFinal = new List<OrderInfo>();
                    RaiseEvent("", string.Format(Resources.LoadingQueuedItemsData, rule.Name));
                    // Each queued order is fetched again with a window one day either side of its
                    // stored OrderDate. The same stopwatch throttles these calls, waiting four
                    // seconds when less than one second has passed.
                    foreach (var queuedItemsByOrder in groupedItemsByRule.GroupBy(x => x.OrderNumber))
                    {
                        if (sw.ElapsedMilliseconds < 1000)
                        {
                            Thread.Sleep(4000);
                        }
                        sw.Reset();
                        sw.Start();
                        var firstPending = queue.FirstOrDefault(x => x.OrderNumber == queuedItemsByOrder.Key);
                        ordersFinal.AddRange(CyrorelRestAPI.GetOrderData(firstPending.OrderDate.AddDays(-1), firstPending.OrderDate.AddDays(1), 1, numberOfOrdersToFetch, queuedItemsByOrder.Key).Items);
                        sw.Stop();
                    }

                    RaiseEvent("", string.Format(Resources.StartingQueuedItem, rule.Name));
                    foreach (var queuedOrder in ordersFinal)
                    {
                        foreach (var queuedOrderItem in queuedOrder.OrderItems)
                        {
                            // Only items that are queued under this rule are processed. Other
                            // items of the same order are skipped here.
                            if (groupedItemsByRule.Select(x => Guid.Parse(x.OrderItemId)).Contains(queuedOrderItem.ItemId))
                            {
                                try
                                {
                                    ProductData product = null;


                                    if (!productCache.Any(x => x.ProductId == queuedOrderItem.ProductId))
                                    {
                                        product = CyrorelRestAPI.GetProduct(queuedOrder.SiteDomain, queuedOrderItem.ProductId);
                                        productCache.Add(product);
                                    }
                                    else
                                    {
                                        product = productCache.First(x => x.ProductId == queuedOrderItem.ProductId);

                                    }

                                    // The site is resolved from the product's SiteId rather than
                                    // from the order, using the same cache and carried variable as
                                    // the main loop.
                                    if (site == null || site.SiteId != product.SiteId)
                                    {
                                        if (!siteCache.Any(x => x.SiteId == product.SiteId))
                                        {
                                            site = CyrorelRestAPI.GetSiteInfo(product.SiteId);
                                            siteCache.Add(site);
                                        }
                                        else
                                        {
                                            site = siteCache.First(x => x.SiteId == product.SiteId);
                                        }
                                    }

                                    UserInfo userInfo = null;

                                    if (!userCache.Any(x => x.UserId == queuedOrder.OrderedBy.UserId))
                                    {
                                        userInfo = CyrorelRestAPI.GetUserInfo(queuedOrder.OrderedBy.UserId, queuedOrder.SiteDomain);
                                        userCache.Add(userInfo);
                                    }
                                    else
                                    {
                                        userInfo = userCache.First(x => x.UserId == queuedOrder.OrderedBy.UserId);
                                    }

                                    // Runs the released item through the same download, control
                                    // file and report steps as an immediate rule.
                                    var controlFileGenerator = ProcessRule(executionId, queuedOrderItem, queuedOrder, rule, product, site);
                                    if (controlFileGenerator != null)
                                    {
                                        mappedControlFiles.Add(new RuleControlFile()
                                        {
                                            Control = controlFileGenerator,
                                            Rule = rule
                                        });
                                    }

                                    // The ProcessedItem row is created or updated with this rule's
                                    // name and Requeue cleared.
                                    var processedItem = SQLiteUtils.GetInstance().Table<ProcessedItem>().SingleOrDefault(x => x.Id == queuedOrderItem.ItemId.ToString());
                                    var isNewItem = processedItem == null;
                                    if (processedItem == null)
                                    {
                                        processedItem = new ProcessedItem
                                        {
                                            OrderDate = queuedOrder.OrderDate,
                                            ProductName = queuedOrderItem.ProductName,
                                            ItemName = queuedOrderItem.ItemName,
                                            OrderNumber = queuedOrder.OrderNumber,
                                            SubscriberID = ApplicationContext.CurrentCustomerInfo.SubscriberID
                                        };

                                    }


                                    processedItem.Date = DateTime.Now;
                                    processedItem.Requeue = false;
                                    processedItem.RuleName = rule.Name;
                                    processedItem.DownloadedToPath = string.IsNullOrEmpty(rule.DestinationPathShow) ? "/" : rule.DestinationPathShow;
                                    processedItem.ItemSequence = queuedOrderItem.Seq;
                                    processedItem.Id = queuedOrderItem.ItemId.ToString();
                                    processedItem.OrderId = queuedOrderItem.OrderID.ToString();
                                    if (isNewItem)
                                    {
                                        Util.SQLiteUtils.GetInstance().Insert(processedItem);
                                    }
                                    else
                                    {
                                        Util.SQLiteUtils.GetInstance().Update(processedItem);
                                    }

                                    if (controlFileGenerator != null)
                                    {
                                        RaiseEvent("", Resources.FinalizingControlFileForItem + " " + queuedOrder.OrderNumber.ToString() + "-" + queuedOrderItem.Seq.ToString());
                                        controlFileGenerator.OrderItemProcessed(queuedOrder, queuedOrderItem, Rule.NameParser(queuedOrder, queuedOrderItem, product, DateTime.UtcNow, null, rule.ControlFileOptions), Rule.NameParser(queuedOrder, queuedOrderItem, product, DateTime.UtcNow, null, rule.ControlFileOrderName));
                                    }
                                    string queuedOrderItemID = queuedOrderItem.ItemId.ToString();

                                    // The pending rows for this item and rule are deleted only
                                    // after the steps above have succeeded. If any of them throws,
                                    // the rows stay and the item is tried again on a later run.
                                    var currentItemsQueued = SQLiteUtils.GetInstance().Table<PendingItem>().Where(x => x.OrderItemId == queuedOrderItemID && x.RuleId == rule.Id);
                                    if (currentItemsQueued != null)
                                    {
                                        foreach (var toDelete in currentItemsQueued)
                                        {
                                            Util.SQLiteUtils.GetInstance().Delete(toDelete);
                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    // A failure is stored as an Error row and reported, and
                                    // processing continues with the next queued item.
                                    Util.SQLiteUtils.GetInstance().Insert(new Error(ex));
                                    RaiseEvent(string.Format(Resources.MessageErrorDuringProcess, _currentItem, _totalItems), Resources.MessageErrorDuringProcess);
                                }
                            }
                        }
                    }
                    // Cleared after use.
                    ordersFinal.Clear();

                }
            }

            #endregion

            #region save control files

            // Control files are finalised after every item so that one file can collect many
            // items. ExecutionFinished runs only when the path differs from the previous entry.
            // Paths A, A, B finish A once and B once, while A, B, A finish A twice.
            var lastPath = string.Empty;
            foreach (var control in mappedControlFiles)
            {
                if (control.Control.ControlFilePath != lastPath)
                {
                    // The path shown to the user has the temporary extension removed.
                    RaiseEvent("", string.Format(Resources.SavingControlFile, control.Control.ControlFilePath.Replace(EXT, "")));

                    var result = control.Control.ExecutionFinished(executionId);
                    if (result != null && result.Any())
                    {
                        foreach (var statusMessage in result)
                        {
                            RaiseEvent("", statusMessage);
                        }
                    }

                }
                lastPath = control.Control.ControlFilePath;


                // When the generator asks for renaming, the rule's download and control folders
                // have the temporary extension stripped from every file beneath them.
                if (control.Control.RenameFiles)
                {
                    if (!string.IsNullOrEmpty(control.Rule.DestinationPath))
                        FilesRename(control.Rule.DestinationPath, EXT);
                    if (!string.IsNullOrEmpty(control.Rule.ControlFilePath))
                        FilesRename(control.Rule.ControlFilePath, EXT);
                }
            }
            #endregion


            #region Send items via FTP

            // Each FTP temp folder first has the temporary extension stripped, is then uploaded
            // under the profile path, and is deleted. A failure is reported with the folder name,
            // and that folder stays on disk.
            if (_UsedTempPathsForRules.Count > 0)
            {
                RaiseEvent("", Resources.SendingFtp);
            }

            foreach (var directory in _UsedTempPathsForRules.Keys)
            {
                var profile = _UsedTempPathsForRules[directory];
                try
                {
                    FilesRename(directory, EXT);
                    UploadDirectoryRecursive(profile, directory, Path.Combine("/", profile.Path));
                    Directory.Delete(directory, true);
                }
                catch (Exception ex)
                {
                    RaiseEvent("Ftp", Resources.FtpError + " " + directory + ": " + ex.Message);
                }
            }
            #endregion

            // Only non-SignalR runs trim HTTP connections. A SignalR run instead removes its order
            // marker so later triggers for that order are accepted.
            if (!signalR)
            {
                CleanConnections();
            }
            else
            {
                if (Util.SQLiteUtils.GetInstance().Table<SignalRCache>().Count(x => x.OrderNumber == orderNumber.Value) != 0)
                {
                    Util.SQLiteUtils.GetInstance().Table<SignalRCache>().Delete(x => x.OrderNumber == orderNumber.Value);
                }
            }

            orders.Clear();
            requeuedOrders.Clear();
            RaiseEvent("", Resources.FinishedExecution + " " + executionId.ToString().ToUpper());



        }

        /// <summary>
        /// Walks the whole tree below directoryPath. Every file ending in the extension is moved to
        /// the same path without it, and an existing file of that name is deleted first. For
        /// example, "job.pdf.tempAWI" replaces "job.pdf".
        /// </summary>
        public void FilesRename(string directoryPath, string extension)
        {
            foreach (var file in Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories))
            {
                if (file.EndsWith(extension))
                {
                    var finalFile = file.Replace(extension, "");
                    if (File.Exists(finalFile))
                        File.Delete(finalFile);

                    File.Move(file, finalFile);
                }
            }
        }

        /// <summary>
        /// Uploads files first, then recurses into each subfolder, appending the subfolder name to
        /// remotePath.
        /// </summary>
        private void UploadDirectoryRecursive(FtpProfile profile, string localPath, string remotePath)
        {
            // A remote folder is created only when it is missing and the profile allows it.
            // Otherwise files go into the profile's path.
            if (!FTPUtils.DirectoryExists(profile, remotePath) && profile.AllowFolderCreation)
            {
                FTPUtils.CreateDirectory(profile, remotePath);
            }

            foreach (var file in Directory.EnumerateFiles(localPath))
            {
                var localFileName = Path.GetFileName(file);
                // The message shows host:port followed by the folder the file goes to.
                var msg = string.Format(Resources.FtpUploadMessage, file, profile.Host + ":" + profile.Port.ToString() + (profile.AllowFolderCreation ? remotePath : profile.Path));
                RaiseEvent(msg, msg);
                // Without folder creation, files from nested local folders also go into the
                // profile's path, so the folder structure is flattened.
                FTPUtils.UploadFile(profile, Path.Combine(localPath, localFileName), Path.Combine(profile.AllowFolderCreation ? remotePath : profile.Path, localFileName));
            }

            foreach (var directory in Directory.EnumerateDirectories(localPath))
            {
                // The last path segment gives the folder name used on the server.
                var dirName = directory.Split(Path.DirectorySeparatorChar).Last();
                UploadDirectoryRecursive(profile, directory, Path.Combine(remotePath, dirName));
            }
        }


        #endregion

        #region Private Methods

        /// <summary>
        /// Produces one rule's output for one item. It sets up the download, control file and
        /// report locations, each a rule folder or a new temp folder for FTP, and builds the
        /// control file generator. It then downloads the selected file categories, feeding every
        /// file to the generator, fetches PDF reports, and finally may change the item's status.
        /// Folder creation errors are rethrown to the caller. Errors after that point are stored
        /// and swallowed, and the generator is still returned, or null when the rule has no control
        /// file.
        /// </summary>
        private ControlFiles.IControlFileGenerator ProcessRule(Guid executionId, OrderInfoItem item, OrderInfo order, Rule selectedRule, ProductData product, Site siteInfo)
        {

            var viaFtp = selectedRule.DestinationProfile != null;
            // When an FTP profile is set, files are first written to a new GUID folder under the
            // temp path, and that folder is uploaded at the end of Process and deleted once uploaded.
            var downloadPath = viaFtp ? Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) : selectedRule.DestinationPath;

            var renameDownloadedFiles = viaFtp;
            // Numbers downloaded files for ParseItemName. It is shared by all file categories and
            // advances only after an actual download, so two generated files and then an asset get
            // 1, 2 and 3.
            var downloadCount = 1;

            RaiseEvent(string.Format(Resources.ProcessingRule, selectedRule.Name, order.OrderNumber, item.Seq), string.Format(Resources.ProcessingRule, selectedRule.Name, order.OrderNumber, item.Seq));

            // The base download folder is created only when the rule downloads, the item has
            // files, and at least one download attribute is set. An FTP temp folder is always new,
            // so it is always created here.
            if (!Directory.Exists(downloadPath) && selectedRule.DownloadFile && (item.Files.HasFiles) && HasDownloadAttribute(selectedRule.AttributesArray))
            {
                try
                {
                    Directory.CreateDirectory(downloadPath);
                    RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), Resources.MessageCreatingFolderForOrder + ": " + downloadPath);

                }
                catch (Exception ex)
                {
                    RaiseEvent("", string.Format(Resources.UnableCreateDirectory, downloadPath, ex.Message));
                    throw;
                }

                // The FTP temp folder is registered with its profile for upload at the end of
                // Process. Single throws if the profile id has no row.
                if (viaFtp)
                {
                    foreach (var oldFile in Directory.EnumerateFiles(downloadPath))
                    {
                        File.Delete(oldFile);
                    }
                    var profile = Util.SQLiteUtils.GetInstance().Table<FtpProfile>().Single(x => x.Id == selectedRule.DestinationProfile.Value);
                    _UsedTempPathsForRules.Add(downloadPath, profile);
                }
            }

            // Control files get their own temp folder when a control file FTP profile is set,
            // independent of the download destination.
            viaFtp = selectedRule.ControlFileDestinationProfile != null;
            var controlFilePath = viaFtp ? Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) : selectedRule.ControlFilePath;


            CultureInfo culture = null;

            // The item's culture code is used for formatting. A missing or unknown code falls back
            // to en-us.
            try
            {
                culture = new CultureInfo(item.CultureCode);
            }
            catch
            {
                culture = new CultureInfo("en-us");
            }

            // No generator is built when the rule does not generate control files, and every later
            // call on the generator is skipped.
            var control = selectedRule.GenerateControlFile ? ControlFileGeneratorFactory.GetControlFile((long)selectedRule.ControlFileType, order, item, product, controlFilePath, culture, executionId, new ControlFileParameters
            {
                UserOrderNumberItemSeqAsID = selectedRule.UserOrderNumberSeqJobID
            }, siteInfo, selectedRule.ControlFileOptions) : null;
            // Downloaded files carry the temporary extension only when a generator exists and
            // reports RenameFiles. This replaces the value set from the FTP profile above.
            renameDownloadedFiles = (control != null) && control.RenameFiles;

            if (control != null)
            {
                // An empty control path is not created here.
                if (!string.IsNullOrEmpty(controlFilePath) && !Directory.Exists(controlFilePath))
                {
                    try
                    {
                        Directory.CreateDirectory(controlFilePath);

                    }
                    catch (Exception ex)
                    {
                        RaiseEvent("", string.Format(Resources.UnableCreateDirectory, controlFilePath, ex.Message));
                        throw;
                    }
                }

                if (viaFtp)
                {
                    foreach (var oldFile in Directory.EnumerateFiles(controlFilePath))
                    {
                        File.Delete(oldFile);
                    }
                }

                // The control temp folder is uploaded at the end of Process together with the
                // download folder.
                if (viaFtp)
                {
                    var profile = Util.SQLiteUtils.GetInstance().Table<FtpProfile>().Single(x => x.Id == selectedRule.ControlFileDestinationProfile.Value);
                    _UsedTempPathsForRules.Add(controlFilePath, profile);
                }
            }

            // Reports likewise go to a temp folder when a report FTP profile is set.
            viaFtp = selectedRule.ReportFileDestinationProfile != null;
            var reportFilePath = viaFtp ? Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) : selectedRule.ReportFilePath;

            var reportsType = new List<ReportTypeExport>();

            if (!Directory.Exists(reportFilePath))
            {

                if (selectedRule.GenerateItemDetailReport || selectedRule.GenerateOrderDetailReport ||
                selectedRule.GenerateOrderSummaryReport || selectedRule.GeneratePickListReport)
                {
                    if (selectedRule.GenerateItemDetailReport)
                    {
                        reportsType.Add(ReportTypeExport.ItemDetail);
                    }
                    if (selectedRule.GenerateOrderDetailReport)
                    {
                        reportsType.Add(ReportTypeExport.OrderDetail);
                    }
                    if (selectedRule.GenerateOrderSummaryReport)
                    {
                        reportsType.Add(ReportTypeExport.OrderSummary);
                    }
                    if (selectedRule.GeneratePickListReport)
                    {
                        reportsType.Add(ReportTypeExport.PickList);
                    }

                    // The report folder is created, and a creation failure is reported and
                    // rethrown.
                    if (!Directory.Exists(reportFilePath))
                    {
                        try
                        {
                            Directory.CreateDirectory(reportFilePath);
                        }
                        catch (Exception ex)
                        {
                            RaiseEvent("", string.Format(Resources.UnableCreateDirectory, reportFilePath, ex.Message));
                            throw;
                        }
                    }

                    RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), Resources.CreatingFolderForReport + ": " + reportFilePath);

                    // A temp report folder is registered for upload with its profile, as above.
                    if (viaFtp)
                    {
                        foreach (var oldFile in Directory.EnumerateFiles(reportFilePath))
                        {
                            File.Delete(oldFile);
                        }
                        var profile = Util.SQLiteUtils.GetInstance().Table<FtpProfile>().Single(x => x.Id == selectedRule.ReportFileDestinationProfile.Value);
                        _UsedTempPathsForRules.Add(reportFilePath, profile);

                    }
                }
            }


            // Adds every report type the rule enables. Each type listed is requested once in the
            // report section below.
            if (selectedRule.GenerateItemDetailReport)
            {
                reportsType.Add(ReportTypeExport.ItemDetail);
            }
            if (selectedRule.GenerateOrderDetailReport)
            {
                reportsType.Add(ReportTypeExport.OrderDetail);
            }

            if (selectedRule.GenerateOrderDetailCompactReport)
            {
                reportsType.Add(ReportTypeExport.OrderDetailCompact);
            }

            if (selectedRule.GenerateOrderSummaryReport)
            {
                reportsType.Add(ReportTypeExport.OrderSummary);
            }
            if (selectedRule.GenerateOrderSummaryCompactReport)
            {
                reportsType.Add(ReportTypeExport.OrderSummaryCompact);
            }
            if (selectedRule.GeneratePickListReport)
            {
                reportsType.Add(ReportTypeExport.PickList);
            }


            // Subfolders nest in the order user, order, item. With all three attributes, files for
            // order 1001 item 2 land in <root>/<login>/1001/1001-2.
            if (selectedRule.AttributesArray.Contains(RuleAttribute.CreateFolderForUser) && selectedRule.DownloadFile && (item.Files.HasFiles) && HasDownloadAttribute(selectedRule.AttributesArray))
            {
                string loginFolder = order.OrderedBy.Login;
                // With no login, the email becomes the folder name. ToFolderName then replaces
                // characters that are not allowed in file names.
                if (string.IsNullOrEmpty(loginFolder))
                {
                    loginFolder = order.OrderedBy.Email;
                }
                downloadPath = Path.Combine(downloadPath, ToFolderName(loginFolder));
                if (!Directory.Exists(downloadPath))
                {
                    try
                    {
                        Directory.CreateDirectory(downloadPath);
                        RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), Resources.MessageCreatingFolderForOrder + ": " + downloadPath);

                    }
                    catch (Exception ex)
                    {
                        RaiseEvent("", string.Format(Resources.UnableCreateDirectory, downloadPath, ex.Message));
                        throw;
                    }
                }
            }

            if (selectedRule.AttributesArray.Contains(RuleAttribute.CreateFolderForOrder) && selectedRule.DownloadFile && (item.Files.HasFiles) && HasDownloadAttribute(selectedRule.AttributesArray))
            {
                downloadPath = Path.Combine(downloadPath, order.OrderNumber.ToString());
                if (!Directory.Exists(downloadPath))
                {
                    try
                    {
                        Directory.CreateDirectory(downloadPath);
                        RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), Resources.MessageCreatingFolderForOrder + ": " + downloadPath);
                    }
                    catch (Exception ex)
                    {
                        RaiseEvent("", string.Format(Resources.UnableCreateDirectory, downloadPath, ex.Message));
                        throw;
                    }
                }
            }
            if (selectedRule.AttributesArray.Contains(RuleAttribute.CreateFolderForItem) && selectedRule.DownloadFile && (item.Files.HasFiles) && HasDownloadAttribute(selectedRule.AttributesArray))
            {
                downloadPath = Path.Combine(downloadPath, string.Format("{0}-{1}", order.OrderNumber, item.Seq));
                if (!Directory.Exists(downloadPath))
                {
                    try
                    {
                        Directory.CreateDirectory(downloadPath);
                        RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), Resources.MessageCreatingFolderForItem + ": " + downloadPath);

                    }
                    catch (Exception ex)
                    {
                        RaiseEvent("", string.Format(Resources.UnableCreateDirectory, downloadPath, ex.Message));
                        throw;
                    }
                }
            }

            try
            {
                // Any failed download or report sets hasDownloadError, and the status change at
                // the end is then skipped.
                var hasDownloadError = false;
                var hadWebException = false;


                #region Production files
                // Generated production files: each accepted file is downloaded, and the generator
                // receives its remote URL and local paths.
                if (selectedRule.AttributesArray.Contains(RuleAttribute.DownloadGeneratedFiles))
                {
                    if (item.Files != null && item.Files.ProductionFiles != null && item.Files.ProductionFiles.Count() > 0)
                    {
                        foreach (var ppFile in item.Files.ProductionFiles)
                        {
                            // The local name starts from the URL's last segment, unescaped, so
                            // "My%20File.pdf" becomes "My File.pdf". If unescaping throws, the raw
                            // name is kept.
                            var fileName = Path.GetFileName(ppFile);
                            try
                            {
                                fileName = Uri.UnescapeDataString(fileName);
                            }
                            catch { }

                            // IsFileNameAccepted filters files by name before anything is
                            // downloaded.
                            if (selectedRule.IsFileNameAccepted(fileName))
                            {

                                try
                                {
                                    var newLocalFileName = selectedRule.ParseItemName(order, item, product, DateTime.UtcNow, FileType.Generated, fileName, downloadCount);
                                    var remoteFileNameArray = new[] { ppFile };
                                    var localFileNameArray = new string[] { };

                                    if (selectedRule.DownloadFile)
                                    {
                                        var localFileName = Path.Combine(downloadPath, newLocalFileName);
                                        localFileNameArray = new[] { localFileName };

                                        RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), Resources.MessageDownloadingOrder + " " + order.OrderNumber + "-" + item.Seq + ", '" + newLocalFileName + "' >> '" + localFileName + "'");
                                        // The file is first downloaded to a temp file, any
                                        // existing target is deleted, and the temp file is moved
                                        // in. Non-zip files get the temporary extension when
                                        // renaming is on, while zips keep their final name for
                                        // extraction.
                                        var tempFile = Path.GetTempFileName();
                                        StaticFileDownloader.DownloadFile(ppFile, tempFile, true);

                                        File.Delete(localFileName);

                                        if (!(Path.GetExtension(localFileName).ToLower().Equals(".zip")))
                                            File.Move(tempFile, localFileName + (renameDownloadedFiles ? EXT : ""));
                                        else
                                            File.Move(tempFile, localFileName);

                                        downloadCount++;
                                        // Unless the rule forbids it, a zip is extracted into a
                                        // folder named after the local file without its extension,
                                        // so "art.zip" extracts to <downloadPath>/art. The
                                        // extracted files replace the zip in the list given to the
                                        // generator, and the zip is deleted.
                                        if (Path.GetExtension(localFileName).ToLower().Equals(".zip") && !selectedRule.AttributesArray.Contains(RuleAttribute.DoNotUnzipFile))
                                        {
                                            var unzippedFolder = Path.Combine(downloadPath,
                                                                                  Path.GetFileNameWithoutExtension(
                                                                                      newLocalFileName));
                                            localFileNameArray = DecompressZip(localFileName, unzippedFolder);

                                            if (renameDownloadedFiles)
                                            {
                                                var newLocalFileNameArray = new List<string>();
                                                foreach (var localFile in localFileNameArray)
                                                {
                                                    File.Move(localFile, localFile + EXT);
                                                    newLocalFileNameArray.Add(localFile + EXT);
                                                }
                                                localFileNameArray = newLocalFileNameArray.ToArray();
                                            }

                                            File.Delete(localFileName);
                                        }
                                    }

                                    // Without a download, the generator still receives the remote
                                    // URL together with an empty local list.
                                    if (control != null)
                                    {
                                        RaiseEvent("", Resources.ProcessingControlFileForItem + " " + order.OrderNumber + "-" + item.Seq + ", '" + newLocalFileName);
                                        control.ProcessGeneratedFile(ppFile, localFileNameArray, remoteFileNameArray);

                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failed file is stored as an Error row, and the loop
                                    // continues with the next file.
                                    Util.SQLiteUtils.GetInstance().Insert(new Error(ex));
                                    hasDownloadError = true;
                                    RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), Resources.Error + ": " + ex.Message);
                                    if (typeof(WebException).Equals(ex.GetType()) && !hadWebException)
                                    {
                                        hadWebException = true;
                                    }
                                }
                            }
                        }
                    }

                }
                #endregion

                #region Production Assets
                if (selectedRule.AttributesArray.Contains(RuleAttribute.DownloadProductAssets))
                {
                    if (item.Files != null && item.Files.Assets != null && item.Files.Assets.Count() > 0)
                    {
                        // Distinct skips repeated asset URLs, so each asset is downloaded at most
                        // once.
                        foreach (var asset in item.Files.Assets.Distinct())
                        {
                            var fileName = Path.GetFileName(asset);
                            try
                            {
                                fileName = Uri.UnescapeDataString(fileName);
                            }
                            catch { }


                            if (selectedRule.IsFileNameAccepted(fileName))
                            {

                                try
                                {
                                    var remoteFileNameArray = new[] { asset };

                                    var newLocalFileName = selectedRule.ParseItemName(order, item, product, DateTime.UtcNow, FileType.Asset, fileName, downloadCount);
                                    var localFileNameArray = new string[] { };

                                    if (selectedRule.DownloadFile)
                                    {
                                        var localFileName = Path.Combine(downloadPath, newLocalFileName);
                                        localFileNameArray = new[] { localFileName };

                                        var tempFile = Path.GetTempFileName();
                                        RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), Resources.MessageDownloadingOrder + " " + order.OrderNumber + "-" + item.Seq + ", '" + fileName + "' >> '" + localFileName + "'");
                                        // The third argument depends on whether the asset appears
                                        // in AssetsExternal.
                                        StaticFileDownloader.DownloadFile(asset, tempFile, item.Files.AssetsExternal.Contains(asset));

                                        File.Delete(localFileName);

                                        if (!(Path.GetExtension(localFileName).ToLower().Equals(".zip")))
                                            File.Move(tempFile, localFileName + (renameDownloadedFiles ? EXT : ""));
                                        else
                                            File.Move(tempFile, localFileName);

                                        downloadCount++;
                                        if (Path.GetExtension(localFileName).ToLower().Equals(".zip") && !selectedRule.AttributesArray.Contains(RuleAttribute.DoNotUnzipFile))
                                        {
                                            var unzippedFolder = Path.Combine(downloadPath,
                                                                                  Path.GetFileNameWithoutExtension(
                                                                                      newLocalFileName));
                                            localFileNameArray = DecompressZip(localFileName, unzippedFolder);

                                            if (renameDownloadedFiles)
                                            {
                                                var newLocalFileNameArray = new List<string>();
                                                foreach (var localFile in localFileNameArray)
                                                {
                                                    File.Move(localFile, localFile + EXT);
                                                    newLocalFileNameArray.Add(localFile + EXT);
                                                }
                                                localFileNameArray = newLocalFileNameArray.ToArray();
                                            }

                                            File.Delete(localFileName);
                                        }
                                    }

                                    if (control != null)
                                    {
                                        RaiseEvent("", Resources.ProcessingControlFileForItem + " " + order.OrderNumber + "-" + item.Seq + ", '" + newLocalFileName);
                                        control.ProcessProductAsset(asset, localFileNameArray, remoteFileNameArray);

                                    }
                                }
                                catch (Exception ex)
                                {
                                    Util.SQLiteUtils.GetInstance().Insert(new Error(ex));
                                    hasDownloadError = true;
                                    RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), Resources.Error + ": " + ex.Message);
                                    if (typeof(WebException).Equals(ex.GetType()) && !hadWebException)
                                    {
                                        hadWebException = true;
                                    }
                                }
                            }
                        }

                    }
                }
                #endregion

                #region Production Uploaded files
                if (selectedRule.AttributesArray.Contains(RuleAttribute.DownloadUploadedFiles) && item.Files != null && item.Files.Uploads != null && item.Files.Uploads.Count() > 0)
                {
                    foreach (var uploaded in item.Files.Uploads)
                    {
                        var fileName = Path.GetFileName(uploaded);
                        try
                        {
                            fileName = Uri.UnescapeDataString(fileName);
                        }
                        catch { }

                        if (selectedRule.IsFileNameAccepted(fileName))
                        {
                            // Uploaded files whose names start with "preview_", in any case, are
                            // skipped unless the rule also downloads upload previews.
                            // "Preview_logo.png" is skipped by default.
                            if (((!fileName.StartsWith("preview_", StringComparison.InvariantCultureIgnoreCase)) || (selectedRule.AttributesArray.Contains(RuleAttribute.DownloadUploadedFilesPreviews))))
                            {
                                try
                                {
                                    // Uploaded files are named with FileType.Asset.
                                    var newLocalFileName = selectedRule.ParseItemName(order, item, product, DateTime.UtcNow, FileType.Asset, fileName, downloadCount);
                                    var remoteFileNameArray = new[] { uploaded };
                                    var localFileNameArray = new string[] { };

                                    if (selectedRule.DownloadFile)
                                    {
                                        var localFileName = Path.Combine(downloadPath, newLocalFileName);
                                        localFileNameArray = new[] { localFileName };

                                        RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), Resources.MessageDownloadingOrder + " " + order.OrderNumber + "-" + item.Seq + ", '" + fileName + "' >> '" + localFileName + "'");
                                        var tempFile = Path.GetTempFileName();
                                        StaticFileDownloader.DownloadFile(uploaded, tempFile, true);


                                        File.Delete(localFileName);

                                        if (!(Path.GetExtension(localFileName).ToLower().Equals(".zip")))
                                            File.Move(tempFile, localFileName + (renameDownloadedFiles ? EXT : ""));
                                        else
                                            File.Move(tempFile, localFileName);

                                        downloadCount++;

                                        if (Path.GetExtension(localFileName).ToLower().Equals(".zip") && !selectedRule.AttributesArray.Contains(RuleAttribute.DoNotUnzipFile))
                                        {
                                            var unzippedFolder = Path.Combine(downloadPath,
                                                                                  Path.GetFileNameWithoutExtension(
                                                                                      newLocalFileName));
                                            localFileNameArray = DecompressZip(localFileName, unzippedFolder);

                                            if (renameDownloadedFiles)
                                            {
                                                var newLocalFileNameArray = new List<string>();
                                                foreach (var localFile in localFileNameArray)
                                                {
                                                    File.Move(localFile, localFile + EXT);
                                                    newLocalFileNameArray.Add(localFile + EXT);
                                                }
                                                localFileNameArray = newLocalFileNameArray.ToArray();
                                            }

                                            File.Delete(localFileName);
                                        }
                                    }

                                    if (control != null)
                                    {
                                        RaiseEvent("", Resources.ProcessingControlFileForItem + " " + order.OrderNumber + "-" + item.Seq + ", '" + newLocalFileName);
                                        control.ProcessUploadedFile(uploaded, localFileNameArray, remoteFileNameArray);

                                    }
                                }
                                catch (Exception ex)
                                {
                                    Util.SQLiteUtils.GetInstance().Insert(new Error(ex));
                                    hasDownloadError = true;
                                    RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), Resources.Error + ": " + ex.Message);
                                    if (typeof(WebException).Equals(ex.GetType()) && !hadWebException)
                                    {
                                        hadWebException = true;
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion

                #region Production Proof
                // Production proofs go through the same download and unzip steps. Here the
                // generator is told about a proof only when it was downloaded.
                if (selectedRule.AttributesArray.Contains(RuleAttribute.DownloadProductionProof))
                {

                    if (item.Files != null && item.Files.ProductionProofs != null && item.Files.ProductionProofs.Count() > 0)
                    {
                        foreach (var ppFile in item.Files.ProductionProofs)
                        {

                            var fileName = Path.GetFileName(ppFile);
                            try
                            {
                                fileName = Uri.UnescapeDataString(fileName);
                            }
                            catch { }

                            if (selectedRule.IsFileNameAccepted(fileName))
                            {
                                try
                                {
                                    var newLocalFileName = selectedRule.ParseItemName(order, item, product, DateTime.UtcNow, FileType.Asset, fileName, downloadCount);
                                    var remoteFileNameArray = new[] { ppFile };
                                    var localFileNameArray = new string[] { };

                                    if (selectedRule.DownloadFile)
                                    {
                                        var localFileName = Path.Combine(downloadPath, newLocalFileName);
                                        localFileNameArray = new[] { localFileName };

                                        RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), Resources.MessageDownloadingOrder + " " + order.OrderNumber + "-" + item.Seq + ", '" + fileName + "' >> '" + localFileName + "'");
                                        var tempFile = Path.GetTempFileName();
                                        StaticFileDownloader.DownloadFile(ppFile, tempFile, true);


                                        File.Delete(localFileName);

                                        if (!(Path.GetExtension(localFileName).ToLower().Equals(".zip")))
                                            File.Move(tempFile, localFileName + (renameDownloadedFiles ? EXT : ""));
                                        else
                                            File.Move(tempFile, localFileName);

                                        downloadCount++;
                                        if (Path.GetExtension(localFileName).ToLower().Equals(".zip") && !selectedRule.AttributesArray.Contains(RuleAttribute.DoNotUnzipFile))
                                        {
                                            var unzippedFolder = Path.Combine(downloadPath,
                                                                                  Path.GetFileNameWithoutExtension(
                                                                                      newLocalFileName));
                                            localFileNameArray = DecompressZip(localFileName, unzippedFolder);

                                            if (renameDownloadedFiles)
                                            {
                                                var newLocalFileNameArray = new List<string>();
                                                foreach (var localFile in localFileNameArray)
                                                {
                                                    File.Move(localFile, localFile + EXT);
                                                    newLocalFileNameArray.Add(localFile + EXT);
                                                }
                                                localFileNameArray = newLocalFileNameArray.ToArray();
                                            }

                                            File.Delete(localFileName);
                                        }

                                        if (control != null)
                                        {
                                            RaiseEvent("", Resources.ProcessingControlFileForItem + " " + order.OrderNumber + "-" + item.Seq + ", '" + newLocalFileName);
                                            control.ProcessGeneratedFile(ppFile, localFileNameArray, remoteFileNameArray);

                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Util.SQLiteUtils.GetInstance().Insert(new Error(ex));
                                    RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), Resources.Error + ": " + ex.Message);
                                    hasDownloadError = true;
                                    if (typeof(WebException).Equals(ex.GetType()) && !hadWebException)
                                    {
                                        hadWebException = true;
                                    }
                                }

                            }

                        }
                    }
                    // Production previews are handled under the proof attribute, only when the
                    // rule downloads files. They are passed to the generator as eDoc proof files.
                    if (item.Files != null && item.Files.ProductionPreviews != null && selectedRule.DownloadFile && item.Files.ProductionPreviews.Count() > 0)
                    {
                        foreach (var ppFile in item.Files.ProductionPreviews)
                        {
                            var fileName = Path.GetFileName(ppFile);
                            try
                            {
                                fileName = Uri.UnescapeDataString(fileName);
                            }
                            catch { }

                            if (selectedRule.IsFileNameAccepted(fileName))
                            {

                                try
                                {
                                    var newLocalFileName = selectedRule.ParseItemName(order, item, product, DateTime.UtcNow, FileType.Generated, fileName, downloadCount);

                                    var localFileName = Path.Combine(downloadPath, newLocalFileName);

                                    var localFileNameArray = selectedRule.DownloadFile ? new[] { localFileName } : new string[] { };
                                    var remoteFileNameArray = new[] { ppFile };

                                    if (selectedRule.DownloadFile)
                                    {
                                        RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), Resources.MessageDownloadingOrder + " " + order.OrderNumber + "-" + item.Seq + ", '" + fileName + "' >> '" + localFileName + "'");
                                        var tempFile = Path.GetTempFileName();
                                        StaticFileDownloader.DownloadFile(ppFile, tempFile, true);

                                        File.Delete(localFileName);

                                        if (!(Path.GetExtension(localFileName).ToLower().Equals(".zip")))
                                            File.Move(tempFile, localFileName + (renameDownloadedFiles ? EXT : ""));
                                        else
                                            File.Move(tempFile, localFileName);

                                        downloadCount++;
                                        if (Path.GetExtension(localFileName).ToLower().Equals(".zip") && !selectedRule.AttributesArray.Contains(RuleAttribute.DoNotUnzipFile))
                                        {
                                            var unzippedFolder = Path.Combine(downloadPath,
                                                                                  Path.GetFileNameWithoutExtension(
                                                                                      newLocalFileName));
                                            localFileNameArray = DecompressZip(localFileName, unzippedFolder);

                                            if (renameDownloadedFiles)
                                            {
                                                var newLocalFileNameArray = new List<string>();
                                                foreach (var localFile in localFileNameArray)
                                                {
                                                    File.Move(localFile, localFile + EXT);
                                                    newLocalFileNameArray.Add(localFile + EXT);
                                                }
                                                localFileNameArray = newLocalFileNameArray.ToArray();
                                            }

                                            File.Delete(localFileName);
                                        }
                                    }

                                    if (control != null)
                                    {
                                        RaiseEvent("", Resources.ProcessingControlFileForItem + " (eDoc) " + order.OrderNumber + "-" + item.Seq + ", '" + newLocalFileName);
                                        control.ProcessEDocProofFile(ppFile, localFileNameArray, remoteFileNameArray);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Util.SQLiteUtils.GetInstance().Insert(new Error(ex));
                                    hasDownloadError = true;
                                    RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), Resources.Error + ": " + ex.Message);
                                    if (typeof(WebException).Equals(ex.GetType()) && !hadWebException)
                                    {
                                        hadWebException = true;
                                    }
                                }
                            }
                        }

                    }
                }
                #endregion

                #region Report

                // All reports share one try, so the first failing report stops the remaining ones
                // for this item and marks the item as having an error.
                if (reportsType.Count > 0)
                {
                    try
                    {
                        foreach (var reportType in reportsType)
                        {
                            var reportFileName = string.Empty;
                            // The report's file name part and its display text are looked up in
                            // the resources by the enum name.
                            var report = Resources.ResourceManager.GetString("Report" + reportType.ToString());
                            var reportTypeStr = Resources.ResourceManager.GetString(reportType.ToString());
                            string reportOutPut = string.Empty;
                            RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), string.Format(Resources.DownloadingReport, order.OrderNumber, item.Seq, reportTypeStr));
                            // Of the report types added above, only ItemDetail contains "item". It
                            // is saved as "<order>_<seq>_<name>.pdf" per item, while every other
                            // type is order-level and saved as "<order>_<name>.pdf".
                            if (reportType.ToString().ToLower().Contains("item"))
                            {
                                reportFileName = string.Format("{0}_{1}_{2}.pdf", order.OrderNumber, item.Seq, report);
                                reportOutPut = Path.Combine(reportFilePath, reportFileName);

                                CyrorelRestAPI.GetReportItem(item.ItemId, reportType, reportOutPut);
                            }
                            else
                            {
                                reportFileName = string.Format("{0}_{1}.pdf", order.OrderNumber, report);
                                reportOutPut = Path.Combine(reportFilePath, reportFileName);

                                CyrorelRestAPI.GetReportOrder(order.OrderNumber, reportType, reportOutPut);
                            }

                            RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), Resources.ReportSaved + ": " + reportOutPut);
                        }

                    }
                    catch (Exception ex)
                    {
                        Util.SQLiteUtils.GetInstance().Insert(new Error(ex));
                        hasDownloadError = true;
                        RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), Resources.ErrorGettingReport + ": " + ex.Message);
                    }
                }



                #endregion

                if (selectedRule.EnableStatusChange)
                {
                    // The status changes only when queuing is off for this run path, the item has
                    // files if the rule requires them, and no download or report failed.
                    if ((selectedRule.ChangeStatusOnlyIfItemHasFile && item.Files.HasFiles) || (!selectedRule.ChangeStatusOnlyIfItemHasFile))

                    {
                        if (!hasDownloadError)
                        {

                            WorkflowStage stage = null;
                            try
                            {
                                // A custom workflow id is looked up in the cached stages, and an
                                // id that fails Guid.Parse throws into the catch below. Without a
                                // custom id, the API resolves the stage from the rule's meaning
                                // id.
                                if (!string.IsNullOrEmpty(selectedRule.CustomWorkFlowId))
                                {
                                    stage = ApplicationContext.CustomWorkflowStage.FirstOrDefault(x => x.WorkflowStageId == Guid.Parse(selectedRule.CustomWorkFlowId));
                                }
                                else
                                {
                                    stage = CyrorelRestAPI.GetWorkflowStage(item.ItemId, selectedRule.GetMeaningID());
                                }
                                if (stage != null)
                                {
                                    RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), string.Format(Resources.ChangingItemStatus, order.OrderNumber, item.Seq, stage.PrinterStage));
                                    CyrorelRestAPI.ChangeStatus(item.ItemId, stage.WorkflowStageId, order.SiteDomain);
                                }
                            }
                            catch (Exception ex)
                            {
                                // An error whose message contains "404" is only reported as an
                                // unavailable stage. Every other error is stored and reported.
                                if (ex.Message.Contains("404"))
                                {
                                    RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems), string.Format(Resources.SelectedStageNotAvaliable, stage?.PrinterStage) + ": " + order.OrderNumber + "_" + item.Seq);
                                }
                                else
                                {
                                    Util.SQLiteUtils.GetInstance().Insert(new Error(ex));
                                    RaiseEvent(string.Format(Resources.MessageProcessingItem, _currentItem, _totalItems),
                                               Resources.ErrorStatusChange + ": " + ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Util.SQLiteUtils.GetInstance().Insert(new Error(ex));
            }
            // The generator is returned even after logged errors, so Process still finalises it.
            return control;
        }

        /// <summary>
        /// Makes a single folder name. Each character not allowed in a file name becomes '_', so
        /// "a/b" becomes "a_b", and the result is trimmed. A name made only of dots becomes
        /// underscores, so ".." becomes "__". An empty name stays empty, and name must not be null.
        /// </summary>
        private static string ToFolderName(string name)
        {
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalidChar, '_');
            }
            name = name.Trim();
            if (name.Length > 0 && name.Trim('.').Length == 0)
            {
                name = name.Replace('.', '_');
            }
            return name;
        }

        /// <summary>
        /// Returns true when the rule downloads generated files, product assets or uploaded files.
        /// Production proof downloads alone do not count, so they do not trigger folder creation.
        /// </summary>
        private static bool HasDownloadAttribute(RuleAttribute[] attributes)
        {
            if (!attributes.Contains(RuleAttribute.DownloadProductAssets) && !attributes.Contains(RuleAttribute.DownloadUploadedFiles) && !attributes.Contains(RuleAttribute.DownloadGeneratedFiles))
            {
                return false;
            }
            return true;

        }

        #region Event Raiser

        /// <summary>
        /// Wraps the message in a local "[date HH:mm:ss] ...\r\n" frame so it can be appended to a
        /// log display. An empty message is passed through empty.
        /// </summary>
        private void RaiseEvent(string statusMessage = "", string message = "")
        {
            OnStatusChanged(new StatusChangeEventArgs
            {
                CurrentItem = _currentItem,
                ItemsQty = _totalItems,
                Status = statusMessage,
                Message = !string.IsNullOrEmpty(message) ? ("[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToString("HH:mm:ss") + "] " + message + "\r\n") : message
            });
        }


        #endregion

        /// <summary>
        /// Extracts every file entry under targetPath and returns the full paths of the extracted
        /// files only, not directories.
        /// </summary>
        private static string[] DecompressZip(string zipPath, string targetPath)
        {
            targetPath = Path.GetFullPath(targetPath);
            // The trailing separator makes the prefix check exact, so a target "C:\out" does not
            // accept "C:\outside\x".
            var targetRoot = targetPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            IList<string> decompressedFiles = new List<string>();

            using (var fileStreamArchived = new FileStream(zipPath, FileMode.Open))
            using (var zipInputStream = new ZipInputStream(fileStreamArchived))
            {
                ZipEntry entry;
                while ((entry = zipInputStream.GetNextEntry()) != null)
                {

                    // Each entry is resolved to an absolute path. An entry such as "../x" lands
                    // outside the target and is skipped.
                    var fileToCreate = Path.GetFullPath(Path.Combine(targetPath, entry.Name));
                    if (!fileToCreate.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var directoryToCreate = Path.GetDirectoryName(fileToCreate);

                    if (!string.IsNullOrEmpty(directoryToCreate) && !Directory.Exists(directoryToCreate))
                    {
                        Directory.CreateDirectory(directoryToCreate);
                    }

                    if (!entry.IsDirectory)
                    {
                        // Copies the current entry in 2048-byte chunks until Read returns 0 at the
                        // end of the entry.
                        var buffer = new byte[2048];
                        using (var streamWriter = File.Create(fileToCreate))
                        {
                            int len;
                            while ((len = zipInputStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                streamWriter.Write(buffer, 0, len);
                            }
                        }
                        decompressedFiles.Add(fileToCreate);
                    }
                }
            }
            return decompressedFiles.ToArray();
        }

        /// <summary>
        /// Finds the ServicePoint of the admin domain. When its open connections exceed
        /// MaxHttpConn, both named connection groups are closed. Errors are stored as Error rows
        /// and do not stop the run.
        /// </summary>
        private void CleanConnections()
        {
            try
            {
                var point = ServicePointManager.FindServicePoint(new Uri(Settings.Default.AdminDomain));
                if (point.CurrentConnections > Settings.Default.MaxHttpConn)
                {
                    RaiseEvent("", Resources.CleaningHttpConnections + point.CurrentConnections.ToString());
                    point.CloseConnectionGroup("APIGROUP");
                    point.CloseConnectionGroup("DOWNLOADGROUP");
                }
            }
            catch (Exception ex)
            {
                Util.SQLiteUtils.GetInstance().Insert(new Error(ex));
            }

        }

        #endregion
    }
}
