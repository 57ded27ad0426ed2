/*
 * Appends comma-separated rows to metamation.csv in the control file folder, one row per generated
 * file name. Each Process method builds the same row from the item and product: file, quantity,
 * grain direction, product name, notes and earliest ship date. Every call appends, so rows from
 * several items and calls collect in one file. ExecutionFinished returns null, so the CSV is not
 * reported as a result.
 */
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Ellalix.Cyrorel.Tools.AWI.Util.GenericMethod;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    public class MetamationControlFileGenerator : IControlFileGenerator
    {
        /// <summary>
        /// Supplies the quantity, notes, shipments and the pricing attributes searched first.
        /// </summary>
        private readonly OrderInfoItem _item;
        /// <summary>
        /// Supplies the product name and the fallback attributes.
        /// </summary>
        private readonly ProductData _product;
        public ControlFileType Type { get { return ControlFileType.Metamation; } }
        public string ControlFilePath { get; }
        public bool SkipFileDownload { get { return false; } }
        public bool RenameFiles { get { return false; } }
        /// <summary>
        /// The file name does not depend on the order or execution, so every instance given the
        /// same folder appends to the same CSV.
        /// </summary>
        public MetamationControlFileGenerator(OrderInfo order, OrderInfoItem item, ProductData product, string controlFilePath)
        {
            _item = item;
            _product = product;
            ControlFilePath = Path.Combine(controlFilePath, String.Format("{0}.csv", "metamation"));
        }

        /// <summary>
        /// File and sourceFiles are not used; only generatedFileNames produce rows. AppendAllLines
        /// creates the CSV if it is missing.
        /// </summary>
        public void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            IList<String> lines = new List<string>();
            foreach (var f in generatedFileNames)
            {
                // Columns: file, quantity, grain direction, product name, notes, earliest ship
                // date as dd-MM-yyyy. A value holding a comma, a quote or a line break is quoted.
                // With no shipments the date column is empty, because string.Join writes null as
                // an empty string.
                lines.Add(string.Join(
                    ","
                    , new object[] {
                            CsvValue(f)
                            , _item.Quantity
                            , CsvValue(GetItemAttributeValue("metamation_grainDirection",""))
                            , CsvValue(String.Join("-", new string[]{_product.ProductName}))
                            , CsvValue(_item.Notes)
                            , _item.Shipments.OrderBy(x=>x.ShipDate).Select(x=>(x.ShipDate).ToString("dd-MM-yyyy")).FirstOrDefault()
                        }));
            }
            File.AppendAllLines(ControlFilePath, lines);
        }

        /// <summary>
        /// Writes asset rows identical to the rows for generated files.
        /// </summary>
        public void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles)
        {
            IList<String> lines = new List<string>();
            foreach (var f in generatedFileNames)
            {
                lines.Add(string.Join(
                    ","
                    , new object[] {
                            CsvValue(f)
                            , _item.Quantity
                            , CsvValue(GetItemAttributeValue("metamation_grainDirection",""))
                            , CsvValue(String.Join("-", new string[]{_product.ProductName}))
                            , CsvValue(_item.Notes)
                            , _item.Shipments.OrderBy(x=>x.ShipDate).Select(x=>(x.ShipDate).ToString("dd-MM-yyyy")).FirstOrDefault()
                        }));
            }
            File.AppendAllLines(ControlFilePath, lines);
        }

        /// <summary>
        /// Writes uploaded-file rows identical to the rows for generated files.
        /// </summary>
        public void ProcessUploadedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            IList<String> lines = new List<string>();
            foreach (var f in generatedFileNames)
            {
                lines.Add(string.Join(
                    ","
                    , new object[] {
                            CsvValue(f)
                            , _item.Quantity
                            , CsvValue(GetItemAttributeValue("metamation_grainDirection",""))
                            , CsvValue(String.Join("-", new string[]{_product.ProductName}))
                            , CsvValue(_item.Notes)
                            , _item.Shipments.OrderBy(x=>x.ShipDate).Select(x=>(x.ShipDate).ToString("dd-MM-yyyy")).FirstOrDefault()
                        }));
            }
            File.AppendAllLines(ControlFilePath, lines);
        }

        /// <summary>
        /// Writes one row per proof file name; proofURL itself is not written.
        /// </summary>
        public void ProcessEDocProofFile(string proofURL, string[] generatedFileNames, string[] sourceFiles)
        {
            IList<String> lines = new List<string>();
            foreach (var f in generatedFileNames)
            {
                lines.Add(string.Join(
                    ","
                    , new object[] {
                            CsvValue(f)
                            , _item.Quantity
                            , CsvValue(GetItemAttributeValue("metamation_grainDirection",""))
                            , CsvValue(String.Join("-", new string[]{_product.ProductName}))
                            , CsvValue(_item.Notes)
                            , _item.Shipments.OrderBy(x=>x.ShipDate).Select(x=>(x.ShipDate).ToString("dd-MM-yyyy")).FirstOrDefault()
                        }));
            }
            File.AppendAllLines(ControlFilePath, lines);
        }


        /// <summary>
        /// Nothing is written per item; all rows come from the Process methods.
        /// </summary>
        public void OrderItemProcessed(OrderInfo order, OrderInfoItem item, string options, string orderName)
        {
        }
        #region Utility Methods
        public string[] ExecutionFinished(Guid executionID)
        {
            return null;
        }

        /// <summary>
        /// Checks the item's pricing attributes first, ignoring case. An empty result falls back to
        /// the first matching product attribute and then to defaultValue, so a missing
        /// "metamation_grainDirection" gives an empty column.
        /// </summary>
        private string GetItemAttributeValue(string key, string defaultValue = "")
        {
            String value = null;
            //looking for it in the pricing parameters
            if (_item.PricingParameters.Attributes != null && _item.PricingParameters.Attributes.Count > 0)
            {
                value = Convert.ToString(_item.PricingParameters.Attributes.Where(x => x.Key != null && x.Key.ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.Value).FirstOrDefault());
            }
            if (String.IsNullOrEmpty(value))
            {
                value = _product.Attributes.Where(x => x.AttributeName.Equals(key, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.AttributeValue).FirstOrDefault();
            }
            return value ?? defaultValue;
        }

        #endregion
    }
}
