using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using ProdConfig;
using Xunit;

namespace ProductConfig.Tests
{
    /// <summary>
    /// SKU targeting: the signed SKU resource assembly can't be verified here, so its nodes are handed in
    /// </summary>
    public class SkuTests : TestMachine
    {
        [Theory]
        [InlineData("3,1,2", "K1,K2,K0")]
        [InlineData("10,9,1", "K2,K1,K0")]
        [InlineData("3,,1", "K0,K1,K2")]
        public void SkusAreProcessedInTheirProcessingOrder(string orders, string expected)
        {
            XmlDocument skuXml = new XmlDocument();
            skuXml.LoadXml("<HPSF_SKU><SKUS>" + string.Concat(orders.Split(',').Select((order, i) =>
                "<SKU><KeyName>K" + i + "</KeyName>" + (order == "" ? "" : "<ProcessingOrder>" + order + "</ProcessingOrder>") + "</SKU>")) + "</SKUS></HPSF_SKU>");

            List<XmlNode> sorted = (List<XmlNode>)Call(typeof(Program), "GetSortedSKUNodes", skuXml);

            Assert.Equal(expected, string.Join(",", sorted.Select(sku => sku["KeyName"].InnerText)));
        }

        [Theory]
        [InlineData("sOID", "ProductSeriesOid")]
        [InlineData("ProductNameOid", "ProductNameOid")]
        public void DevicesWhoseIdTheSkuListsGetItsKey(string idType, string deviceValue)
        {
            InstallHpsa("8.5.0.0");
            Set(Devices + @"\D1", deviceValue, "111");
            Set(Devices + @"\D2", deviceValue, "222");
            Set(Devices + @"\D2", "ShowTroubleshooter", "True");
            Set(Registry.CurrentUser, RemoteDevices + @"\R1", deviceValue, "333");
            XmlDocument skuXml = new XmlDocument();
            skuXml.LoadXml("<SKU><Id>111</Id><Id>333</Id></SKU>");

            Call(typeof(Program), "SetSKUKeysForDevices", idType, skuXml.DocumentElement, "ShowTroubleshooter", "True");

            Assert.Equal("True", Value(Devices + @"\D1", "ShowTroubleshooter"));
            Assert.Null(Value(Devices + @"\D2", "ShowTroubleshooter"));
            Assert.Equal("True", Value(Registry.CurrentUser, RemoteDevices + @"\R1", "ShowTroubleshooter"));
        }
    }
}
