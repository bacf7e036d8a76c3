// Stand-in for the Peachtree Accounting SDK, which needs Peachtree itself running on Windows.
// It plays a running Peachtree with one company open: the XML file named by the environment
// variable PEACHTREE_COMPANY, whose root element carries the company's Name and the User logged in
// and holds its SalesOrder and Item records. Only the members that src/MApplication.cs calls are here.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace PeachtreeAccounting {
	public enum PeachwIEObj { peachwIEObjSalesOrder, peachwIEObjInventory }
	public enum PeachwIEDateFilterOperation { peachwIEDateFilterBetween }
	public enum PeachwIEFileType { peachwFileTypeXML }
	public enum peachwIESalesOrderField {
		peachwIESalesOrder_DATE, peachwIESalesOrder_ID, peachwIESalesOrder_CUSTOMER_ID, peachwIESalesOrder_BILL_TO_NAME,
		peachwIESalesOrderLine_ITEM_ID, peachwIESalesOrderLine_QUANTITY, peachwIESalesOrderLine_ORGANIZATION_ID,
		peachwIESalesOrderLine_COMMENT, peachwIESalesOrderLine_UNIT_PRICE
	}
	public enum peachwIEInventoryField {
		peachwIEInventory_ID, peachwIEInventory_DESCRIPTION_SALES, peachwIEInventory_QUANTITY_ON_HAND,
		peachwIEInventory_Minimum_Stock, peachwIEInventory_Reorder_Quantity, peachwIEInventory_QuantityOnSO,
		peachwIEInventory_QuantityOnPO, peachwIEInventory_ItemStatus, peachwIEInventory_Type, peachwIEInventory_Class,
		peachwIEInventory_isInactive, peachwIEInventory_COST
	}

	// The application key is not checked here: that is Peachtree's own sign-in.
	public class LoginClass {
		public Application GetApplication(string companyName, string applicationKey) {
			return new Application(Environment.GetEnvironmentVariable("PEACHTREE_COMPANY"));
		}
	}

	public class Application {
		XmlDocument company;
		public Application(string file) {
			if (file == null || !File.Exists(file)) return;
			company = new XmlDocument();
			company.Load(file);
		}
		public bool CompanyIsOpen { get { return company != null; } }
		public string CurrentUserID { get { return company == null ? "" : company.DocumentElement.GetAttribute("User"); } }
		public string CurrentCompanyName { get { return company == null ? "" : company.DocumentElement.GetAttribute("Name"); } }
		public object CreateExporter(PeachwIEObj kind) {
			return new Exporter(company, kind == PeachwIEObj.peachwIEObjSalesOrder ? "SalesOrder" : "Item");
		}
	}

	public interface Export {
		void ClearExportFieldList();
		void AddToExportFieldList(short field);
		void SetDateFilterValue(PeachwIEDateFilterOperation operation, DateTime from, DateTime to);
		void SetFilename(string filename);
		void SetFileType(PeachwIEFileType type);
		void Export();
	}

	// Writes the company's records of one kind whole; sales orders only inside the date filter, both ends included.
	class Exporter : Export {
		XmlDocument company;
		string record, filename;
		DateTime from = DateTime.MinValue, to = DateTime.MaxValue;
		public Exporter(XmlDocument company, string record) {
			this.company = company;
			this.record = record;
		}
		public void ClearExportFieldList() { }
		public void AddToExportFieldList(short field) { }
		public void SetDateFilterValue(PeachwIEDateFilterOperation operation, DateTime from, DateTime to) {
			this.from = from;
			this.to = to;
		}
		public void SetFilename(string filename) { this.filename = filename; }
		public void SetFileType(PeachwIEFileType type) { }
		public void Export() {
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = Encoding.GetEncoding("ISO-8859-1");
			settings.Indent = true;
			using (XmlWriter writer = XmlWriter.Create(filename, settings)) {
				writer.WriteStartElement(record + "s");
				foreach (XmlElement node in company.DocumentElement.SelectNodes(record)) {
					if (record == "SalesOrder") {
						DateTime date = DateTime.Parse(node["Date"].InnerText, CultureInfo.InvariantCulture).Date;
						if (date < from || date > to) continue;
					}
					node.WriteTo(writer);
				}
				writer.WriteEndElement();
			}
		}
	}
}
