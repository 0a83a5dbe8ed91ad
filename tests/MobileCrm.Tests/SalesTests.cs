using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MobileCrm.Data;
using MobileCrm.Data.Offline;
using MobileCrm.Model;
using Xunit;

namespace MobileCrm.Tests
{
    /// <summary>
    /// The first start and the sales documents: without a user name the local database is the demo database
    /// (Demo/SqliteDB.zip beside the program, in the schema of the first-start configuration), and a new order
    /// in its price list gets product lines priced from that list, with the header total that Recalculate keeps.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class SalesTests : IDisposable
    {
        readonly string m_storage = Path.Combine(Path.GetTempPath(), "MobileCrmSalesTests-" + Guid.NewGuid().ToString("N"));

        static readonly Guid DemoAccount = new Guid("a0000000-0000-0000-0000-000000000001");
        static readonly Guid DemoPriceList = new Guid("bb000000-0000-0000-0000-000000000001");
        static readonly Guid PartnerPriceList = new Guid("bb000000-0000-0000-0000-000000000002");
        static readonly Guid LaptopOpportunity = new Guid("10000000-0000-0000-0000-000000000001");
        static readonly Guid Laptop = new Guid("f0000000-0000-0000-0000-000000000001");
        static readonly Guid Dock = new Guid("f0000000-0000-0000-0000-000000000002");

        public SalesTests()
        {
            Configuration.Initialize(typeof(AppSettings).Assembly, null, typeof(AppSettings), null, m_storage);
            Configuration.Instance.InitializeLegacyConfig(() => typeof(AppSettings).Assembly.GetManifestResourceStream("MobileCrm.LegacyV1.zip"));
            Metadata.ClearCache();
            AppDatabase.Initialize();
            AppDatabase.EnsureOpen();
        }

        public void Dispose()
        {
            AppDatabase.Shutdown();
            Metadata.ClearCache();
            try { Directory.Delete(m_storage, true); } catch (IOException) { }
        }

        [Fact]
        public void FirstStartInstallsTheDemoDatabase()
        {
            Assert.True(AppSettings.Instance.IsDemoDatabase);
            var account = DynamicEntity.LoadByPK<DynamicEntity>("account", DemoAccount);
            Assert.Equal("Northwind Traders", account.TryGetValue<string>("name"));
            var order = DynamicEntity.LoadByPK<SalesOrder>("salesorder", new Guid("30000000-0000-0000-0000-000000000001"));
            Assert.Equal(2, order.DetailCollection.Count);
            Assert.Equal(order.TotalAmount, order.DetailCollection.Sum(l => l.ExtendedAmount));
            // The demo appointments are moved so that the first one starts today.
            var first = DynamicEntity.LoadByPK<DynamicEntity>("appointment", new Guid("70000000-0000-0000-0000-000000000001"));
            Assert.Equal(DateTime.Today, first.TryGetValue<DateTime?>("scheduledstart").Value.Date);
        }

        [Fact]
        public void OrderLinesArePricedFromThePriceListAndTotalled()
        {
            var order = DynamicEntity.CreateNew<SalesOrder>();
            order.Name = "Test order";
            order.CustomerId = new Reference(DemoAccount, "account", "Northwind Traders");
            order.PriceLevelId = new Reference(DemoPriceList, "pricelevel", "Standard Price List");

            var laptop = AddProduct(order, Laptop, 2);
            var dock = AddProduct(order, Dock, 3);
            // The price list's amounts (1150 and 240), not the products' list prices (1200 and 250).
            Assert.Equal(1150m, laptop.PricePerUnit);
            Assert.Equal(2300m, laptop.ExtendedAmount);
            Assert.Equal(720m, dock.ExtendedAmount);
            Assert.Equal(3020m, order.TotalAmount);

            dock.Quantity = 4;
            Assert.Equal(960m, dock.ExtendedAmount);
            Assert.Equal(3260m, order.TotalAmount);

            order.Save();
            var saved = DynamicEntity.LoadByPK<SalesOrder>("salesorder", order.Id);
            Assert.Equal(3260m, saved.TotalAmount);
            Assert.Equal(new[] { 2m, 4m }, saved.DetailCollection.Select(l => l.Quantity.Value).OrderBy(q => q));
        }

        [Fact]
        public void OpportunityRepricedFromAnotherPriceListIsTotalledAndKeepsTotalling()
        {
            var opportunity = DynamicEntity.LoadByPK<Opportunity>("opportunity", LaptopOpportunity);
            Assert.Equal(5080m, opportunity.EstimatedValue);

            // What the opportunity's price list request does after loading the deal (through the local database
            // service): its lines take the prices of the partner price list (1050 and 240 -> 210).
            using (var service = new DatabaseService())
                typeof(Opportunity).GetMethod("InternalGetOpportunityProducts", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(opportunity, new object[] { true, service, new Reference(PartnerPriceList, "pricelevel") });
            Assert.Equal(4m * 1050m + 2m * 210m, opportunity.EstimatedValue);

            var dock = opportunity.DetailCollection.Cast<OpportunityProduct>().Single(l => l.ProductId.Id == Dock);
            dock.Quantity = 3;
            Assert.Equal(4m * 1050m + 3m * 210m, opportunity.EstimatedValue);
        }

        /// <summary>
        /// What the order's product list does with a chosen product: its prices in the order's price list, read
        /// as the offline request reads them (through the local database service), then
        /// SalesEntityExtension.AddProduct (an internal class of the program).
        /// </summary>
        static ISalesDetailEntity AddProduct(SalesOrder order, Guid product, decimal quantity)
        {
            List<ProductPriceLevel> priceLevels;
            using (var service = new DatabaseService())
                priceLevels = ProductPriceLevel.InternalLoad(true, service, order.PriceLevelId, new List<IReference> { new Reference(product, "product") });
            var addProduct = typeof(AppSettings).Assembly.GetType("MobileCrm.Model.SalesEntityExtension")
                .GetMethod("AddProduct").MakeGenericMethod(typeof(SalesOrderDetail));
            return (ISalesDetailEntity)addProduct.Invoke(null, new object[] { order, priceLevels, quantity });
        }
    }
}
