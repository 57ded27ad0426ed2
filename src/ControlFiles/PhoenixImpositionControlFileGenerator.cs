/*
 * Builds one CSV job list per order for Phoenix imposition, with one row per file of an order
 * item: item number, product, quantity, substrate name and grade, file name and notes. The
 * constructor loads any existing list for the order, or starts a new one with the header, so items
 * of the same order processed in turn add to the same file. The three Process hooks add rows to
 * the in-memory list and skip exact duplicates. OrderItemProcessed then rewrites the whole file
 * from that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using static Ellalix.Cyrorel.Tools.AWI.Util.GenericMethod;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
    public class PhoenixImpositionControlFileGenerator : IControlFileGenerator
    {
        public string ControlFilePath { get; }
        public bool SkipFileDownload
        {
            get { return false; }
        }
        public ControlFileType Type
        {
            get { return ControlFileType.PhoenixImposition; }
        }
        public bool RenameFiles { get { return false; } }

        /// <summary>
        /// Every line of the file, header included, in file order. All Process hooks add to it.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        private readonly OrderInfoItem _item;
        private readonly OrderInfo _order;
        private readonly ProductData _product;

        public PhoenixImpositionControlFileGenerator(OrderInfo order, OrderInfoItem item, ProductData product, string controlFilePath)
        {
            _item = item;
            _order = order;
            _product = product;
            // Named by order number only, e.g. PhoenixImposition-1001.csv, so every item of order
            // 1001 shares one file.
            ControlFilePath = Path.Combine(controlFilePath, $"PhoenixImposition-{order.OrderNumber}.csv");
            if (File.Exists(ControlFilePath))
            {
                // Existing rows are kept. Because identical rows are skipped later, running an
                // item again does not repeat its rows.
                lines.AddRange(File.ReadAllLines(ControlFilePath));
            }
            else
            {
                // Seven columns, so each row needs six separators.
                lines.Add("Name,Description,Ordered,Stock,Grade,Artwork File,Notes");
            }           
        }

        public string[] ExecutionFinished(Guid executionID)
        { return null; }

        /// <summary>
        /// Overwrites the file with all lines so far. The file is written here, not in
        /// ExecutionFinished.
        /// </summary>
        public void OrderItemProcessed(OrderInfo order, OrderInfoItem item, string jobName, string orderName)
        {
            File.WriteAllLines(ControlFilePath, this.lines.ToArray());
        }

        public void ProcessEDocProofFile(string proofURL, string[] generatedFileNames, string[] sourceFiles)
        { }

        public void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            // Adds one row per entry of generatedFileNames. The file argument is not part of the
            // row.
            foreach(string generatedFileName in generatedFileNames)
            {
                // The product name has commas removed so it cannot shift columns; other values
                // holding a comma, a quote or a line break are quoted.
                string csvLine = string.Join(",", new object[] {
                    $"{this._order.OrderNumber}-{this._item.Seq}",
                    this._product.ProductName.Replace(",", ""),
                    Convert.ToInt32(this._item.Quantity),
                    CsvValue(this.GetItemAttributeValue("JDF_Substrate_Name")),
                    CsvValue(this.GetItemAttributeValue("JDF_Substrate_Grade")),
                    CsvValue(generatedFileName),
                    CsvValue(this._item.Notes ?? this._order.Notes)
                });
                // A trailing comma is dropped or added to keep six separators, e.g. a row ending
                // in empty notes still gets its last column; commas inside quoted values are not
                // counted.
                if (CsvSeparators(csvLine) > 6)
                    csvLine = csvLine.Remove(csvLine.Length - 1);
                else if (CsvSeparators(csvLine) < 6)
                    csvLine += ",";
                // Compares exact text against every line, header included.
                if (!this.lines.Contains(csvLine))
                    this.lines.Add(csvLine);
            }
        }

        public void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles)
        {
            // Builds the same row as ProcessGeneratedFile, for product assets.
            foreach (string generatedFileName in generatedFileNames)
            {
                string csvLine = string.Join(",", new object[] {
                    $"{this._order.OrderNumber}-{this._item.Seq}",
                    this._product.ProductName.Replace(",", ""),
                    Convert.ToInt32(this._item.Quantity),
                    CsvValue(this.GetItemAttributeValue("JDF_Substrate_Name")),
                    CsvValue(this.GetItemAttributeValue("JDF_Substrate_Grade")),
                    CsvValue(generatedFileName),
                    CsvValue(this._item.Notes ?? this._order.Notes)
                });
                if (CsvSeparators(csvLine) > 6)
                    csvLine = csvLine.Remove(csvLine.Length - 1);
                else if (CsvSeparators(csvLine) < 6)
                    csvLine += ",";
                if (!this.lines.Contains(csvLine))
                    this.lines.Add(csvLine);
            }
        }

        public void ProcessUploadedFile(string file, string[] generatedFileNames, string[] sourceFiles)
        {
            // Builds the same row as ProcessGeneratedFile, for uploaded files.
            foreach (string generatedFileName in generatedFileNames)
            {
                string csvLine = string.Join(",", new object[] {
                    $"{this._order.OrderNumber}-{this._item.Seq}",
                    this._product.ProductName.Replace(",", ""),
                    Convert.ToInt32(this._item.Quantity),
                    CsvValue(this.GetItemAttributeValue("JDF_Substrate_Name")),
                    CsvValue(this.GetItemAttributeValue("JDF_Substrate_Grade")),
                    CsvValue(generatedFileName),
                    CsvValue(this._item.Notes ?? this._order.Notes)                   
                });
                if (CsvSeparators(csvLine) > 6)
                    csvLine = csvLine.Remove(csvLine.Length - 1);
                else if (CsvSeparators(csvLine) < 6)
                    csvLine += ",";
                if (!this.lines.Contains(csvLine))
                    this.lines.Add(csvLine);
            }
        }

        /// <summary>
        /// Counts the separators of a row, leaving out commas inside quoted values.
        /// </summary>
        private static int CsvSeparators(string line)
        {
            // Splitting on '"' leaves text outside quotes at even indexes. For example, a,"b,c",d
            // splits into "a,", "b,c" and ",d", and the even parts hold 2 commas.
            return line.Split('"').Where((part, index) => index % 2 == 0).Sum(part => part.Count(character => character == ','));
        }

        /// <summary>
        /// Looks up the item's pricing parameter first, then the product attribute, then
        /// defaultValue, matching the key in any letter case. A substrate value missing from both
        /// gives an empty cell.
        /// </summary>
        private string GetItemAttributeValue(string key, string defaultValue = "")
        {
            string result = null;

            // Check the pricing parameters first
            if (_item.PricingParameters.Attributes != null && _item.PricingParameters.Attributes.Count > 0)
            {
                result = Convert.ToString(_item.PricingParameters.Attributes.Where(x => x.Key != null && x.Key.ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.Value).FirstOrDefault());
            }

            // Check Attributes of Product
            if (string.IsNullOrEmpty(result))
            {
                result = _product.Attributes.Where(x => x.AttributeName.Equals(key, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.AttributeValue).FirstOrDefault();
            }

            return result ?? defaultValue;
        }
    }
}
