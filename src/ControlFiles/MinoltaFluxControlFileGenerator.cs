/*
 * Builds a MinoltaFlux XML control file for a single order item. The constructor fixes the output
 * path from the order number, item sequence and cleaned item name, then builds the whole control
 * file in memory: addresses, delivery, prices, one order item, and print services read from item
 * or product attributes. The four Process methods then add the names of generated files as page
 * sources to that one item. ExecutionFinished and OrderItemProcessed serialize the current object
 * to XML and overwrite the file at ControlFilePath. Attribute lookups prefer the item's pricing
 * parameters over the product's attributes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;

namespace Ellalix.Cyrorel.Tools.AWI.ControlFiles
{
	/// <summary>
	/// Each instance serves the order and item given to its constructor, and all later calls change
	/// or write the state built there.
	/// </summary>
	public class MinoltaFluxControlFileGenerator : IControlFileGenerator
	{
		#region Implementation of IControlFileGenerator
		public ControlFileType Type { get { return ControlFileType.MinoltaFlux; } }
		public bool SkipFileDownload { get { return false; } }

		/// <summary>
		/// Set by GenerateFile during construction, changed by the page-source methods, and
		/// serialized by the two writing methods.
		/// </summary>
		private MinoltaFluxControlFile _controlFile;
		private readonly CultureInfo _culture;
		private readonly OrderInfo _order;
		private readonly OrderInfoItem _item;
		private readonly ProductData _product;
		private readonly Site _site;

		public string ControlFilePath { get; }

		public bool RenameFiles {
			get { return false;  }
		}

		public MinoltaFluxControlFileGenerator(OrderInfo order, OrderInfoItem item, ProductData product, string controlFilePath, CultureInfo culture, Site siteinfo)
		{
			_culture = culture;
			_order = order;
			_item = item;
			_product = product;
			_site = siteinfo;

			// Only this local copy is cleaned for the path. The titles and names in GenerateFile
			// use the raw item.ItemName.
			string itemName = item.ItemName;
			if (!string.IsNullOrEmpty(itemName)) {
				itemName = string.Concat(itemName.Split(Path.GetInvalidFileNameChars())).Replace("\n", string.Empty)
								   .Replace("\r", string.Empty)
								   .Replace("\t", string.Empty)
								   .Replace("\"", string.Empty)
								   .Replace(":", string.Empty)
								   .Replace("|","").Trim();
			}
			// The item name is stripped of line breaks, tabs, quotes, colons, pipes and every other
			// character not allowed in a file name, path separators included, before going into
			// the file name, so the file stays in the control folder. For example, order 1001,
			// seq 2 and item "Flyer: A5" give "MinoltaFlux_1001-2-Flyer A5.xml". An empty item
			// name leaves the name ending in "-.xml".
			ControlFilePath = Path.Combine(controlFilePath, string.Format("MinoltaFlux_{0}-{1}-{2}.xml", order.OrderNumber, item.Seq, itemName));
			// Runs after all fields are set because it reads them. Nothing is written to disk
			// until ExecutionFinished or OrderItemProcessed.
			GenerateFile();
		}

		private void GenerateFile()
		{
			// Billing comes from the order's BillTo and delivery from the item's own ShipTo. Names
			// join first and last name with a space and treat a null part as empty, so a contact
			// with only the last name Smith gives " Smith". Country goes into State and
			// StateProvince into Region. The delivery date falls back to the order date when no
			// ship date is requested. Missing shipping or subtotal become 0, Total fills both
			// Total and TotalNet, and the currency is the culture's symbol, for example "$" for
			// en-US.
			_controlFile = new MinoltaFluxControlFile
			{
				OrderInformation = new OrderInformation
				{
					Addresses = new Addresses
					{
						Billing = new Billing()
								  {
									  City = _order.BillTo.City,
									  Email = _order.BillTo.Email,
									  Name = (_order.BillTo.FirstName ?? "") + " " + (_order.BillTo.LastName ?? ""),
									  Organisation = _order.BillTo.Business,
									  PostalCode = _order.BillTo.Postal,
									  State = _order.BillTo.Country,
									  Street = _order.BillTo.Address1,
									  Region = _order.BillTo.StateProvince,
									  Tel1 = _order.BillTo.Phone,
									  TelFax = _order.BillTo.Fax,
									  Project = _order.BillTo.Business
								  },
						Delivery = new DeliveryAddress()
								   {
									   City = _item.ShipTo.City,
									   Email = _item.ShipTo.Email,
									   Name = (_item.ShipTo.FirstName ?? "") + " " + (_item.ShipTo.LastName ?? ""),
									   Organisation = _item.ShipTo.Business,
									   PostalCode = _item.ShipTo.Postal,
									   State = _item.ShipTo.Country,
									   Street = _item.ShipTo.Address1,
									   Region = _item.ShipTo.StateProvince,
									   Tel1 = _item.ShipTo.Phone,
									   TelFax = _item.ShipTo.Fax,
									   Project = _item.ShipTo.Business
								   }
					},
					CreationDate = _order.OrderDate,
					ProjectName = string.Format("Cyrorel {0}-{1}", _order.OrderNumber, _item.Seq),
					Delivery = new Delivery
					{
						Name = _item.ShippingMethod.ServiceName,
						Date = _order.RequestShipDate ?? _order.OrderDate,
						Days = new DaysFlux
						{
							Type = "week",
							Days = 0
						}
					},
					OrderId = _order.OrderNumber.ToString(),
					Price = new Price
					{
						Total          = _order.Total,
						Delivery       = _order.Shipping ?? 0,
						SubTotal       = _order.SubTotal ?? 0,
						TotalNet       = _order.Total,
						Currency       = _culture.NumberFormat.CurrencySymbol
					}
				}
			};

			// This list holds only the item built below, which is why the page-source methods can
			// take First().
			_controlFile.OrderItems = new List<OrderItemFlux>();
			// Title, name and description use the raw item name, or the product name when the item
			// name is null or empty. The Id has the form order-seq, for example "1001-2", matching
			// the ProjectName suffix "Cyrorel 1001-2". A missing unit price or tax becomes 0.
			var orderItemFlux = new OrderItemFlux
								{
									Document = new DocumentFlux()
											   {
												   Product = new ProductFlux()
															 {
																 Description = (string.IsNullOrEmpty(_item.ItemName) ? _item.ProductName : _item.ItemName),
																 Name = (string.IsNullOrEmpty(_item.ItemName) ? _item.ProductName : _item.ItemName)
															 }
											   },
									Id = string.Format("{0}-{1}", _order.OrderNumber, _item.Seq.ToString()),
									Quantity = (int) _item.Quantity,
									Price = new ItemPrice
											{
												Copy = _item.Price ?? 0,
												Sum = _item.Total,
												Vat = _item.Tax ?? 0
											},
									Title          = (string.IsNullOrEmpty(_item.ItemName) ? _item.ProductName : _item.ItemName),
								};
			_controlFile.OrderItems.Add(orderItemFlux);

			IEnumerable<ProductAttributeItem> productAttributes = _product.Attributes.Where(attribute => attribute.AttributeName.ToLower().Contains("service_"));
			// Services start empty. Each key below adds at most one entry, in this fixed order,
			// and only when its value is non-empty.
			orderItemFlux.Document.Product.Services = new List<ServiceFlux>();

			// The same steps repeat for each key. The service ID and name are the text after the
			// first underscore of the key as stored, so a stored key "flux_proofprint" gives
			// "proofprint". A value of "_" adds the service with no options. Any other value is
			// split on commas and each non-empty piece becomes an option, so "A4,,A3" gives A4 and
			// A3.
			KeyValuePair<string, string> pair = GetItemAttributeValue("FLUX_PROOFPRINT");
			if (!string.IsNullOrEmpty(pair.Value)) {
				ServiceFlux service = new ServiceFlux() {
					ID = pair.Key.Split('_')[1],
					Name = pair.Key.Split('_')[1]
				};
				if(!pair.Value.Equals("_"))
					foreach (string opt in pair.Value.Split(','))
					{
						if(!string.IsNullOrEmpty(opt))
							service.Options.Add(new Option() {ID = opt, Name = opt});
					}
				orderItemFlux.Document.Product.Services.Add(service);
			}
			pair = GetItemAttributeValue("FLUX_COLORPRINT");
			if (!string.IsNullOrEmpty(pair.Value)) {
				ServiceFlux service = new ServiceFlux() {
					ID = pair.Key.Split('_')[1],
					Name = pair.Key.Split('_')[1]
				};
				if(!pair.Value.Equals("_"))
					foreach (string opt in pair.Value.Split(','))
					{
						if(!string.IsNullOrEmpty(opt))
							service.Options.Add(new Option() {ID = opt, Name = opt});
					}
				orderItemFlux.Document.Product.Services.Add(service);
			}
			pair = GetItemAttributeValue("FLUX_DUPLEX");
			if (!string.IsNullOrEmpty(pair.Value)) {
				ServiceFlux service = new ServiceFlux() {
					ID = pair.Key.Split('_')[1],
					Name = pair.Key.Split('_')[1]
				};
				if(!pair.Value.Equals("_"))
					foreach (string opt in pair.Value.Split(','))
					{
						if(!string.IsNullOrEmpty(opt))
							service.Options.Add(new Option() {ID = opt, Name = opt});
					}
				orderItemFlux.Document.Product.Services.Add(service);
			}
			pair = GetItemAttributeValue("FLUX_PAGEFITTING");
			if (!string.IsNullOrEmpty(pair.Value)) {
				ServiceFlux service = new ServiceFlux() {
					ID = pair.Key.Split('_')[1],
					Name = pair.Key.Split('_')[1]
				};
				if(!pair.Value.Equals("_"))
					foreach (string opt in pair.Value.Split(','))
					{
						if(!string.IsNullOrEmpty(opt))
							service.Options.Add(new Option() {ID = opt, Name = opt});
					}
				orderItemFlux.Document.Product.Services.Add(service);
			}
			pair = GetItemAttributeValue("FLUX_PAPERTYPE");
			if (!string.IsNullOrEmpty(pair.Value)) {
				ServiceFlux service = new ServiceFlux() {
					ID = pair.Key.Split('_')[1],
					Name = pair.Key.Split('_')[1]
				};
				if(!pair.Value.Equals("_"))
					foreach (string opt in pair.Value.Split(','))
					{
						if(!string.IsNullOrEmpty(opt))
							service.Options.Add(new Option() {ID = opt, Name = opt});
					}
				orderItemFlux.Document.Product.Services.Add(service);
			}
			pair = GetItemAttributeValue("FLUX_BINDINGPOSITION");
			if (!string.IsNullOrEmpty(pair.Value)) {
				ServiceFlux service = new ServiceFlux() {
					ID = pair.Key.Split('_')[1],
					Name = pair.Key.Split('_')[1]
				};
				if(!pair.Value.Equals("_"))
					foreach (string opt in pair.Value.Split(','))
					{
						if(!string.IsNullOrEmpty(opt))
							service.Options.Add(new Option() {ID = opt, Name = opt});
					}
				orderItemFlux.Document.Product.Services.Add(service);
			}
			pair = GetItemAttributeValue("FLUX_PUNCH");
			if (!string.IsNullOrEmpty(pair.Value)) {
				ServiceFlux service = new ServiceFlux() {
					ID = pair.Key.Split('_')[1],
					Name = pair.Key.Split('_')[1]
				};
				if(!pair.Value.Equals("_"))
					foreach (string opt in pair.Value.Split(','))
					{
						if(!string.IsNullOrEmpty(opt))
							service.Options.Add(new Option() {ID = opt, Name = opt});
					}
				orderItemFlux.Document.Product.Services.Add(service);
			}
			pair = GetItemAttributeValue("FLUX_STAPLE");
			if (!string.IsNullOrEmpty(pair.Value)) {
				ServiceFlux service = new ServiceFlux() {
					ID = pair.Key.Split('_')[1],
					Name = pair.Key.Split('_')[1]
				};
				if(!pair.Value.Equals("_"))
					foreach (string opt in pair.Value.Split(','))
					{
						if(!string.IsNullOrEmpty(opt))
							service.Options.Add(new Option() {ID = opt, Name = opt});
					}
				orderItemFlux.Document.Product.Services.Add(service);
			}
			// This is the last of the nine keys. Its service, if any, ends the list.
			pair = GetItemAttributeValue("FLUX_FOLD");
			if (!string.IsNullOrEmpty(pair.Value)) {
				ServiceFlux service = new ServiceFlux() {
					ID = pair.Key.Split('_')[1],
					Name = pair.Key.Split('_')[1]
				};
				if(!pair.Value.Equals("_"))
					foreach (string opt in pair.Value.Split(','))
					{
						if(!string.IsNullOrEmpty(opt))
							service.Options.Add(new Option() {ID = opt, Name = opt});
					}
				orderItemFlux.Document.Product.Services.Add(service);
			}
		}

		/// <summary>
		/// Serializes the whole current state and replaces any earlier copy of the file, including
		/// one written by OrderItemProcessed, so page sources added since then are kept.
		/// </summary>
		public string[] ExecutionFinished(Guid executionID)
		{
			File.WriteAllText(ControlFilePath, _controlFile.ToXml());
			return null;
		}

		public void OrderItemProcessed(OrderInfo order, OrderInfoItem item, string jobName, string orderName)
		{
			// Writing here as well puts the file on disk as soon as the item is processed. Each
			// write replaces the whole file.
			File.WriteAllText(ControlFilePath, _controlFile.ToXml());
		}

		public	void	ProcessEDocProofFile(string proofURL, string [] generatedFileNames, string [] sourceFiles)
		{
			// Each generated path is reduced to its file name, so C:\jobs\1001\page1.pdf becomes
			// page1.pdf. That name is stored as both FileName and OriginalFileName on the single
			// item's document.
			foreach (string file in generatedFileNames) {
				FileInfo info = new FileInfo(file);
				_controlFile.OrderItems.First().Document.PageSources.Add(new PageSource{FileName = info.Name, OriginalFileName = info.Name});
			}
		}

		public void ProcessGeneratedFile(string file, string[] generatedFileNames, string[] sourceFiles)
		{
			// Same mapping as for proof files: only the file name of each generated path is kept.
			foreach (string gFile in generatedFileNames) {
				FileInfo info = new FileInfo(gFile);
				_controlFile.OrderItems.First().Document.PageSources.Add(new PageSource { FileName = info.Name, OriginalFileName = info.Name });
			}
		}

		public void ProcessProductAsset(string asset, string[] generatedFileNames, string[] sourceFiles)
		{
			// Asset outputs are recorded the same way, on the same first item.
			foreach (string file in generatedFileNames) {
				FileInfo info = new FileInfo(file);
				_controlFile.OrderItems.First().Document.PageSources.Add(new PageSource { FileName = info.Name, OriginalFileName = info.Name });
			}
		}

		public void ProcessUploadedFile(string file, string[] generatedFileNames, string[] sourceFiles)
		{
			// Uploaded-file outputs also become page sources on that item.
			foreach (string uFile in generatedFileNames) {
				FileInfo info = new FileInfo(uFile);
				_controlFile.OrderItems.First().Document.PageSources.Add(new PageSource { FileName = info.Name, OriginalFileName = info.Name });
			}
		}
		#endregion

		/// <summary>
		/// Looks up the key without regard to case, first in the item's pricing parameters and then
		/// in the product's attributes, and returns the key as stored with its value. If neither
		/// source has the key, the result is the default pair with a null key and value, which
		/// callers treat as absent.
		/// </summary>
		private KeyValuePair<string, string> GetItemAttributeValue(string key, string defaultValue = "")
		{
			KeyValuePair<string, string> result = default(KeyValuePair<string, string>);
			if (_item.PricingParameters.Attributes != null && _item.PricingParameters.Attributes.Count > 0)
			{
				// Entries with a null key are skipped, and the first match wins.
				PricingParameters.PricingParameterOption<string, string> attr = _item.PricingParameters.Attributes.Where(x => x.Key != null && x.Key.ToString().Equals(key, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
				if (attr != null)
				{
					result = new KeyValuePair<string, string>(attr.Key, attr.Value);
				}
			}
			// The fallback runs only when the value is null. A pricing parameter whose value is an
			// empty string therefore still hides the product attribute, and the caller adds no
			// service for it.
			if (result.Value == null)
			{
				// The first product attribute whose name matches, ignoring case, is used.
				ProductAttributeItem attribute = _product.Attributes.Where(x => x.AttributeName.Equals(key, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
				if (attribute != null)
					result = new KeyValuePair<string, string>(attribute.AttributeName, attribute.AttributeValue);
			}
			return result;
		}
	}
}
