using System;
using System.Reflection;
using MobileCrm.Controllers.Sales;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.UI;
using Xunit;

namespace MobileCrm.Tests
{
    /// <summary>
    /// A sales record's form with its product lines (the first-start configuration on the WinForms platform, set up
    /// as the configuration tests do, with the controllers the program registers).
    /// </summary>
    [Collection(nameof(DataTests))]
    public class SalesFormTests : IDisposable
    {
        readonly ConfigurationTests m_config = new ConfigurationTests();

        public SalesFormTests()
        {
            typeof(AppSettings).Assembly.GetType("MobileCrm.ControllerRegister").GetMethod("Initialize").Invoke(null, null);
        }

        public void Dispose()
        {
            m_config.Dispose();
        }

        static object Call(BaseEntityForm form, string method, bool argument)
        {
            return typeof(DynamicEntityForm<SalesOrder>).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { argument });
        }

        [Fact]
        public void AddedLineMakesTheOrderFormAskAndDiscardKeepsTheStoredLines()
        {
            var order = DynamicEntity.CreateNew<SalesOrder>();
            order.Name = "Keys order";
            order.CustomerId = new Reference(new Guid("a0000000-0000-0000-0000-000000000001"), "account", "Northwind Traders");
            order.PriceLevelId = new Reference(new Guid("bb000000-0000-0000-0000-000000000001"), "pricelevel", "Standard Price List");
            order.Save();
            // A write-in line (no price), stored with the question's Save and Close.
            var form = (SalesEntityForm<SalesOrder, SalesOrderDetail>)FormManager.Instance.ShowEditDialog(order);
            form.AddProduct(null, 1, null);
            Call(form, "SaveAndClose", true);
            Assert.Single(DynamicEntity.LoadByPK<SalesOrder>("salesorder", order.Id).DetailCollection);

            // The stored order with its totals: a second line changes none of its fields, only its lines.
            form = (SalesEntityForm<SalesOrder, SalesOrderDetail>)FormManager.Instance.ShowEditDialog(DynamicEntity.LoadByPK<SalesOrder>("salesorder", order.Id));
            form.AddProduct(null, 1, null);
            Assert.Equal(2, ((SalesOrder)form.EntityInstance).DetailCollection.Count);
            Assert.True((bool)Call(form, "NeedSave", false));
            // What the question's Discard changes runs.
            Call(form, "SaveAndClose", false);
            Assert.Single(DynamicEntity.LoadByPK<SalesOrder>("salesorder", order.Id).DetailCollection);
        }
    }
}
