/*
 * Builds one XML control file per order item that lists each produced image with its scale and
 * position settings. The constructor creates a HotFile root holding the item's copy count and a
 * single Job element. Each of the four Process methods appends one Image element per generated
 * file name to that Job and then saves the whole document to ControlFilePath. Image settings are
 * looked up first in the item's pricing attributes and then in the product's attributes.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Core;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
	public class ErgosoftControlFileGenerator : IControlFileGenerator
	{
		private readonly OrderInfoItem _item;
		private readonly ProductData _product;
		/// <summary>
		/// One document lives for the whole instance, so images from successive Process calls
		/// accumulate in it rather than replacing earlier ones.
		/// </summary>
		private readonly XmlDocument _xml;
		/// <summary>
		/// Created once in the constructor; every Image element is appended here, never directly to
		/// the root.
		/// </summary>
		private readonly XmlElement _jobElement;

		public bool SkipFileDownload
		{
			get
			{
				return false;
			}
		}

		public ControlFileType Type
		{
			get
			{
				return ControlFileType.Ergosoft;
			}
		}
		public bool RenameFiles
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Directory passed to the constructor joined with "&lt;ItemId&gt;.xml", so each order item
		/// gets its own file, e.g. item "A17" gives "&lt;dir&gt;/A17.xml".
		/// </summary>
		public string ControlFilePath { get; }

		/// <summary>
		/// Only builds the document in memory; nothing is written to disk until a Process method
		/// saves it.
		/// </summary>
		public ErgosoftControlFileGenerator(OrderInfo order, OrderInfoItem item, ProductData product, string controlFilePath)
		{
			_item = item;
			_product = product;
			_xml = new XmlDocument();
			ControlFilePath = Path.Combine(controlFilePath, string.Format("{0}.xml", item.ItemId));

			var rootElement = _xml.CreateElement("HotFile");
			rootElement.Attributes.Append(CreateAttribute("xmlns", "http://tempuri.org/XMLSchema.xsd"));
			// Item quantity becomes the job-wide copy count, formatted with the current culture's
			// ToString.
			rootElement.Attributes.Append(CreateAttribute("NumCopiesJob", item.Quantity.ToString()));

			_jobElement = _xml.CreateElement("Job");
			_jobElement.Attributes.Append(CreateAttribute("Flags", "1"));
			// Job name is the current UTC time as year-month-day-hour-minute-second, then a space
			// and the brand name, so jobs created in the same second under one brand share a name.
			_jobElement.Attributes.Append(CreateAttribute("Name", string.Format("{0:yyyy-MM-dd-HH-mm-ss} {1}",DateTime.UtcNow,ApplicationContext.BrandInfo.BrandName)));

			rootElement.AppendChild(_jobElement);
			_xml.AppendChild(rootElement);

		}

		/// <summary>
		/// Ignores file and sourceFiles; only the generated names matter, and an empty array still
		/// saves the file with no new images.
		/// </summary>
		public void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles)
		{
			foreach (var generatedFileName in generatedFileNames)
			{
				var imageElement = _xml.CreateElement("Image");
				imageElement.Attributes.Append(CreateAttribute("FileName", generatedFileName));

				
				var scaleElement = _xml.CreateElement("Scale");
				// Passes no default, but the parameter's default is also an empty string, so
				// missing values end up the same as in the other methods.
				scaleElement.Attributes.Append(CreateAttribute("Value", GetItemAttributeValue("ergoSoft_ScaleValue")));
                scaleElement.Attributes.Append(CreateAttribute("Mode", GetItemAttributeValue("ergoSoft_ScaleMode", string.Empty)));

                var positionElement = _xml.CreateElement("Position");
				positionElement.InnerText = GetItemAttributeValue("ergoSoft_Position");
				imageElement.AppendChild(scaleElement);
				imageElement.AppendChild(positionElement);
				_jobElement.AppendChild(imageElement);
			}

			// Save rewrites the entire file with every image added so far, not just those from
			// this call.
			_xml.Save(ControlFilePath);
		}

		/// <summary>
		/// Same Image layout as ProcessGeneratedFile; the asset argument is not used.
		/// </summary>
		public void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles)
		{
			foreach (var generatedFileName in generatedFileNames)
			{
				var imageElement = _xml.CreateElement("Image");
				imageElement.Attributes.Append(CreateAttribute("FileName", generatedFileName));
				
				var scaleElement = _xml.CreateElement("Scale");
                scaleElement.Attributes.Append(CreateAttribute("Value", GetItemAttributeValue("ergoSoft_ScaleValue", string.Empty)));
                scaleElement.Attributes.Append(CreateAttribute("Mode", GetItemAttributeValue("ergoSoft_ScaleMode", string.Empty)));

                var positionElement = _xml.CreateElement("Position");
				positionElement.InnerText = GetItemAttributeValue("ergoSoft_Position", string.Empty);
				imageElement.AppendChild(scaleElement);
				imageElement.AppendChild(positionElement);
				_jobElement.AppendChild(imageElement);
			}
			_xml.Save(ControlFilePath);
		}

		/// <summary>
		/// Builds the same Image elements as the other Process methods; the uploaded file path
		/// itself is not written.
		/// </summary>
		public void ProcessUploadedFile(string file, string[] generatedFileNames, string[] sourceFiles)
		{
			foreach (var generatedFileName in generatedFileNames)
			{
				var imageElement = _xml.CreateElement("Image");
				imageElement.Attributes.Append(CreateAttribute("FileName", generatedFileName));
				
				var scaleElement = _xml.CreateElement("Scale");
                scaleElement.Attributes.Append(CreateAttribute("Value", GetItemAttributeValue("ergoSoft_ScaleValue", string.Empty)));
                scaleElement.Attributes.Append(CreateAttribute("Mode", GetItemAttributeValue("ergoSoft_ScaleMode", string.Empty)));

                var positionElement = _xml.CreateElement("Position");
				positionElement.InnerText = GetItemAttributeValue("ergoSoft_Position", string.Empty);
				imageElement.AppendChild(scaleElement);
				imageElement.AppendChild(positionElement);
				_jobElement.AppendChild(imageElement);
			}

			_xml.Save(ControlFilePath);
		}

		/// <summary>
		/// The proof URL is not written to the XML; only the generated file names are.
		/// </summary>
		public void ProcessEDocProofFile(string proofURL, string[] generatedFileNames, string[] sourceFiles)
		{
			foreach (var generatedFileName in generatedFileNames)
			{
				var imageElement = _xml.CreateElement("Image");
				imageElement.Attributes.Append(CreateAttribute("FileName", generatedFileName));
				
				var scaleElement = _xml.CreateElement("Scale");
                scaleElement.Attributes.Append(CreateAttribute("Value", GetItemAttributeValue("ergoSoft_ScaleValue", string.Empty)));
                scaleElement.Attributes.Append(CreateAttribute("Mode", GetItemAttributeValue("ergoSoft_ScaleMode", string.Empty)));

                var positionElement = _xml.CreateElement("Position");
				positionElement.InnerText = GetItemAttributeValue("ergoSoft_Position", string.Empty);
				imageElement.AppendChild(scaleElement);
				imageElement.AppendChild(positionElement);
				_jobElement.AppendChild(imageElement);
			}
			_xml.Save(ControlFilePath);
		}

		/// <summary>
		/// Keys match case-insensitively. The item's pricing attributes take priority, e.g. a
		/// pricing value "50" wins over a product value "100" for the same key.
		/// </summary>
		private string GetItemAttributeValue(string key, string defaultValue = "")
		{
			string value = null;
			if (_item.PricingParameters.Attributes != null && _item.PricingParameters.Attributes.Count > 0)
				value = Convert.ToString(_item.PricingParameters.Attributes
					.Where(x => x.Key != null && x.Key.ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.Value)
					.FirstOrDefault());

			// Falls back to the product when the pricing value is missing or empty, because
			// Convert.ToString turns a missing value into an empty string.
			if (string.IsNullOrEmpty(value))
				value = _product.Attributes.Where(x => x.AttributeName.Equals(key, StringComparison.InvariantCultureIgnoreCase))
					.Select(x => x.AttributeValue)
					.FirstOrDefault();

			// The default applies only when the product also has no match; an empty product value
			// is returned as empty.
			return value ?? defaultValue;
		}

		/// <summary>
		/// No per-item work is needed, since each Process method already saves the file.
		/// </summary>
		public void OrderItemProcessed(OrderInfo order, OrderInfoItem item, string options, string orderName) {}

		/// <summary>
		/// Returns null rather than a list of files, so callers must handle a null array.
		/// </summary>
		public string[] ExecutionFinished(Guid executionID)
		{
			return null;
		}

		/// <summary>
		/// Attributes are created without a namespace, including the xmlns one on the root.
		/// </summary>
		private XmlAttribute CreateAttribute(string name,string value)
		{
			var attr = _xml.CreateAttribute(name);
			attr.Value = value;
			return attr;
		}
	}
}
