/*
 * Builds an inventory reorder report from the accounting application's data. Main reads its
 * settings from the command line and environment variables. It may then export two XML files:
 * sales orders from the first of January of the previous year up to today, and the inventory list.
 * It parses both files. Sales-order line quantities are totalled per item in so_class, inv_class
 * rows map each sold item to the stock components it uses, and comp_class holds per-component
 * stock figures into which that use is summed. Components with low stock or few months of supply
 * are written as CSV to standard output and as an HTML table, which is then opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using PeachtreeAccounting;

/// <summary>
/// Running total for one item ID across all sales-order lines; quantity is the summed quantity and
/// count is the number of lines merged into it, starting at 1 for the line that created it.
/// </summary>
public class so_class {
	public string ID;
	public double quantity;
	public int count;
	public so_class(string id, double qty) {
		ID = id;
		quantity = qty;
		count = 1;
	}
}
/// <summary>
/// Maps a sold item ID to one component it uses and the quantity per unit; a stock item maps to
/// itself with 1, and an assembly gets one row per component.
/// </summary>
public class inv_class {
	public string ID;
	public string component;
	public double qty_needed;
	public inv_class(string id, string comp, double qty) {
		ID = id;
		component = comp;
		qty_needed = qty;
	}
}
/// <summary>
/// Stock figures for one class 1 item. used starts at 0 and grows through the sales-order mapping
/// in Main, reorder_qty is filled from Minimum_Stock and compared with onhand, and onso and onpo
/// are only displayed.
/// </summary>
public class comp_class {
	public string ID;
	public double onhand;
	public double used;
	public double reorder_qty;
	public double onso;
	public double onpo;
	public comp_class(string id, double on_hand, double min, double on_so, double on_po) {
		ID = id;
		onhand = on_hand;
		used = 0;
		reorder_qty = min;
		onso = on_so;
		onpo = on_po;
	}
}

class MApplication
{
    public static int Main(string[] args) {
        // export stays true unless /n is given or a recent export is found; force_export turns off
        // the recent-export check.
        bool force_export = false;
        bool export = true;
        // Defaults for the report thresholds, each of which can be replaced by an environment
        // variable of the same name.
        double MONTHS_CRITICAL = 3.0;
        double MONTHS_WARNING = 8.0;
        double QTY_MINIMUM = 1000;
        Console.Error.WriteLine("Invoice Reorder Check");

        // Only the first argument is examined; any other value prints usage and returns 1 before
        // anything is exported.
        if (args.Length > 0) {
            if (args[0] == "/n") {
                export = false;
                Console.Error.WriteLine("NO EXPORT");
            } else if (args[0] == "/f") {
                force_export = true;
            } else {
                Console.Error.WriteLine("Add /n to skip export. Add /f to force export.");
                return 1;
            }
        }
        if (Environment.GetEnvironmentVariable("MONTHS_CRITICAL") != null) {
            try {
                MONTHS_CRITICAL = Convert.ToDouble(Environment.GetEnvironmentVariable("MONTHS_CRITICAL"));
                Console.Error.WriteLine("Using MONTHS_CRITICAL=" + MONTHS_CRITICAL.ToString("N2"));
            } catch  {
            }
        }
        if (Environment.GetEnvironmentVariable("MONTHS_WARNING") != null) {
            try {
                MONTHS_WARNING = Convert.ToDouble(Environment.GetEnvironmentVariable("MONTHS_WARNING"));
                Console.Error.WriteLine("Using MONTHS_WARNING=" + MONTHS_WARNING.ToString("N2"));
            } catch  {
            }
        }
        if (Environment.GetEnvironmentVariable("QTY_MINIMUM") != null) {
            try {
                QTY_MINIMUM = Convert.ToDouble(Environment.GetEnvironmentVariable("QTY_MINIMUM"));
                Console.Error.WriteLine("Using QTY_MINIMUM=" + QTY_MINIMUM.ToString("N2"));
            } catch  {
            }
        }

        // Calculate dates
        DateTime now = DateTime.Now;
        // Moves back a year, then to month 1, then to day 1: a run on the 15th of March goes to
        // the 15th of March a year earlier, back two months to the 15th of January, then 14 days
        // to the 1st.
        DateTime firstDay = now.AddYears(-1);           // Back one year
        firstDay = firstDay.AddMonths(1-now.Month);     // Jan of last year
        firstDay = firstDay.AddDays(1-now.Day);         // 1st of month
        // Window length in average-length months, used to turn total use into monthly use; a run
        // in mid-March covers about 439 days, or about 14.4 months.
        double months = now.Subtract(firstDay).TotalDays / 30.4368499;         // Average days per month
        Console.Error.WriteLine("Months: " + months.ToString("N2"));

        string so_file   = "peachtree_sales_orders.xml";
        string inv_file  = "peachtree_inventory.xml";
        string html_file = "inventory_levels_check.html"; 
        // Files go to the root of drive B: when it exists, otherwise to the temp folder;
        // GetTempPath ends with a separator, so plain concatenation gives a valid path.
        if (Directory.Exists("B:\\")) {
            so_file = "B:\\" + so_file;
            inv_file = "B:\\" + inv_file;
            html_file = "B:\\" + html_file;
        }
        else {
            so_file   = Path.GetTempPath() + so_file;
            inv_file  = Path.GetTempPath() + inv_file;
            html_file = Path.GetTempPath() + html_file;
        }

		Console.Error.WriteLine("Using files:" + Environment.NewLine + so_file + Environment.NewLine + inv_file + Environment.NewLine + html_file);
        // Without /f, the export is skipped when both files exist and the sales-order file was
        // written less than 60 minutes ago.
        if (!force_export && File.Exists(so_file) && File.Exists(inv_file)) {
            // Should we redo export because file is < one hour?
            if (DateTime.Now.Subtract(File.GetLastWriteTime(so_file)).TotalMinutes < 60) export = false;
        }
        if (export) {
            LoginClass appLogin = new LoginClass();
            // A null result is handled by the check below.
            Application app = appLogin.GetApplication("EXAMPLE COMPANY INC", "YOUR_APPLICATION_KEY");
                
            // Returns 1 when no application object comes back, no company is open or no user is
            // logged in; nothing is exported or read in that case.
            if( app == null || app.CompanyIsOpen == false || app.CurrentUserID == "" )
            {
                Console.Error.WriteLine( Environment.NewLine + "Company is not open or user not logged in." );
                return 1;
            }

            Console.Error.WriteLine( "Company: " + app.CurrentCompanyName );
            Console.Error.WriteLine( "Current User: " + app.CurrentUserID );

		    // Export Sales Orders
            PeachtreeAccounting.Export exporter = (PeachtreeAccounting.Export)app.CreateExporter( PeachwIEObj.peachwIEObjSalesOrder ); 
			PeachtreeAccounting.Export inv_exporter = (PeachtreeAccounting.Export)app.CreateExporter(PeachwIEObj.peachwIEObjInventory);
            Console.Error.WriteLine("Exporting Sales Orders From " + firstDay.ToShortDateString() + " To " + now.ToShortDateString());
            exporter.ClearExportFieldList();
            // Only orders dated between firstDay and today are exported; the field list is cleared
            // first so just the listed fields are added, and the parse below reads only Item_ID
            // and Quantity from each order's lines.
            exporter.SetDateFilterValue(PeachwIEDateFilterOperation.peachwIEDateFilterBetween, firstDay.Date, now.Date);
            exporter.AddToExportFieldList((short)peachwIESalesOrderField.peachwIESalesOrder_DATE);
            exporter.AddToExportFieldList((short)peachwIESalesOrderField.peachwIESalesOrder_ID);
            exporter.AddToExportFieldList((short)peachwIESalesOrderField.peachwIESalesOrder_CUSTOMER_ID);
            exporter.AddToExportFieldList((short)peachwIESalesOrderField.peachwIESalesOrder_BILL_TO_NAME);
            exporter.AddToExportFieldList((short)peachwIESalesOrderField.peachwIESalesOrderLine_ITEM_ID);
            exporter.AddToExportFieldList((short)peachwIESalesOrderField.peachwIESalesOrderLine_QUANTITY);
            exporter.AddToExportFieldList((short)peachwIESalesOrderField.peachwIESalesOrderLine_ORGANIZATION_ID);
            exporter.AddToExportFieldList((short)peachwIESalesOrderField.peachwIESalesOrderLine_COMMENT);
            exporter.AddToExportFieldList((short)peachwIESalesOrderField.peachwIESalesOrderLine_UNIT_PRICE);
            exporter.SetFilename( so_file );
            exporter.SetFileType( PeachwIEFileType.peachwFileTypeXML );
            exporter.Export();

            Console.Error.WriteLine("Exporting Inventory");
			inv_exporter.ClearExportFieldList();
			// The inventory export has no date filter; the parse below uses ID, QuantityOnHand,
			// Minimum_Stock, QuantityOnSO, QuantityOnPO, isInactive and Class.
			inv_exporter.AddToExportFieldList((short)peachwIEInventoryField.peachwIEInventory_ID);
			inv_exporter.AddToExportFieldList((short)peachwIEInventoryField.peachwIEInventory_DESCRIPTION_SALES);
			inv_exporter.AddToExportFieldList((short)peachwIEInventoryField.peachwIEInventory_QUANTITY_ON_HAND);
			inv_exporter.AddToExportFieldList((short)peachwIEInventoryField.peachwIEInventory_Minimum_Stock);
			inv_exporter.AddToExportFieldList((short)peachwIEInventoryField.peachwIEInventory_Reorder_Quantity);
			inv_exporter.AddToExportFieldList((short)peachwIEInventoryField.peachwIEInventory_QuantityOnSO);
			inv_exporter.AddToExportFieldList((short)peachwIEInventoryField.peachwIEInventory_QuantityOnPO);
			inv_exporter.AddToExportFieldList((short)peachwIEInventoryField.peachwIEInventory_ItemStatus);
			inv_exporter.AddToExportFieldList((short)peachwIEInventoryField.peachwIEInventory_Type);
			inv_exporter.AddToExportFieldList((short)peachwIEInventoryField.peachwIEInventory_Class);
			inv_exporter.AddToExportFieldList((short)peachwIEInventoryField.peachwIEInventory_isInactive);
			inv_exporter.AddToExportFieldList((short)peachwIEInventoryField.peachwIEInventory_COST);
			inv_exporter.SetFilename(inv_file);
			inv_exporter.SetFileType(PeachwIEFileType.peachwFileTypeXML);
			inv_exporter.Export();

            // Elapsed time is measured from now, which was taken before the export started.
            Console.Error.WriteLine("Export took " + DateTime.Now.Subtract(now).TotalMinutes.ToString("F1") + " minutes");
        }

        FileStream fs = new FileStream(so_file, FileMode.Open, FileAccess.Read);
        // Both files are read as ISO-8859-1 through this parser context, which is reused for the
        // inventory file.
        XmlParserContext xmlpc = new XmlParserContext(null, null, "", XmlSpace.Default, System.Text.Encoding.GetEncoding("ISO-8859-1"));
        XmlTextReader xmlr = new XmlTextReader(fs, XmlNodeType.Document, xmlpc);
        XmlDocument doc = new XmlDocument();
        doc.Load(xmlr);
        XmlNodeList nodes = doc.DocumentElement.ChildNodes;
        Console.Error.WriteLine("Reading Sales Orders, " + nodes.Count + " Entries");

        // Pull out sales orders from sales record
        List<so_class> so = new List<so_class>();
        // Each child of the root element is one order; orders without an SOLines element are
        // skipped.
        foreach(XmlNode node in nodes) {
            // Each order (be it voided or not)
            if (node["SOLines"] == null) continue;
            foreach (XmlNode bnode in node["SOLines"]) {
                // Each item
                if (bnode["Item_ID"] == null || bnode["Quantity"] == null) continue;
                // Lines with the item ID "." are skipped, as are lines with a zero or negative
                // quantity.
                if (bnode["Item_ID"].InnerText == ".") continue;
                double qty = Convert.ToDouble(bnode["Quantity"].InnerText);
                if (qty <= 0) continue;
                // A linear search looks for an existing total with the same item ID; a match adds
                // the quantity and increments count, otherwise a new entry starts with count 1.
                // Two lines of 5 and 3 for one item give quantity 8 and count 2.
                so_class so2 = so.Find(delegate(so_class _so) { return _so.ID == bnode["Item_ID"].InnerText; } );
                if (so2 == null)
                    so.Add(new so_class( bnode["Item_ID"].InnerText, qty) );
                else {
                    so2.quantity += qty;
                    so2.count++;
                }
            }
        }
        Console.Error.WriteLine("Sales Orders items parsed: " + so.Count);

        fs = new FileStream(inv_file, FileMode.Open, FileAccess.Read);
        xmlr = new XmlTextReader(fs, XmlNodeType.Document, xmlpc);
        // Load replaces the document's sales-order contents with the inventory file.
        doc.Load(xmlr);
        nodes = doc.DocumentElement.ChildNodes;
        Console.Error.WriteLine("Reading Inventory, " + nodes.Count + " Entries");

        List<inv_class> inv = new List<inv_class>();
        List<comp_class> comp = new List<comp_class>();
        foreach(XmlNode node in nodes) {
            // Inactive items are skipped before their class is checked.
            if (Convert.ToBoolean(node["isInactive"].InnerText)) continue;
            // A class 1 item becomes a component with its own stock figures, and it also maps to
            // itself with quantity 1 so that its direct sales count as use.
            if (node["Class"].InnerText == "1") {
                if (node["ID"] == null || node["QuantityOnHand"] == null) continue;
                double _min, _so, _po;
                // A missing or unparsable Minimum_Stock, QuantityOnSO or QuantityOnPO falls back
                // to 0; a minimum of 0 can never set the reorder flag, because onhand must be
                // above 0 and at most the minimum.
                try { _min = Convert.ToDouble(node["Minimum_Stock"].InnerText);} catch { _min = 0;}
                try { _so   = Convert.ToDouble(node["QuantityOnSO"].InnerText);} catch { _so = 0;}
                try { _po   = Convert.ToDouble(node["QuantityOnPO"].InnerText);} catch { _po = 0;}
                comp.Add(new comp_class(node["ID"].InnerText, Convert.ToDouble(node["QuantityOnHand"].InnerText), 
                    _min, _so, _po));
                inv.Add( new inv_class(node["ID"].InnerText, node["ID"].InnerText, 1) );
            }
            else if (node["Class"].InnerText == "3") { // Assembly class
                if (node["ID"] == null) continue;
                foreach (XmlNode bnode in node["Components"]) {
                    if (bnode["Qty_Needed"] == null || bnode["Component_ID"] == null) continue;
                    double qty = Convert.ToDouble(bnode["Qty_Needed"].InnerText);
                    if (qty <= 0) continue;
                    inv.Add( new inv_class(node["ID"].InnerText, bnode["Component_ID"].InnerText, qty) );
                }
            }
        }
        // inv.Count counts mapping rows, including each stock item's self-mapping, not distinct
        // assemblies.
        Console.Error.WriteLine("Stock Items: " + comp.Count + " Assembly Items: " + inv.Count);


        // Assign sales order to components based upon inv mapping
        foreach (so_class so2 in so) {
            // Each sold item's total is spread to every component mapped to it: selling 10 of an
            // assembly that needs 2 of a component adds 20 to that component's used. Mappings
            // whose component is not a stock item are ignored.
            foreach (inv_class inv1 in inv.FindAll(delegate (inv_class _inv) { return _inv.ID == so2.ID;})) {

                int j = comp.FindIndex(delegate (comp_class _comp) { return _comp.ID == inv1.component;});
                if (j == -1) continue;

                comp[j].used += so2.quantity * inv1.qty_needed;
            }
        }

        int rowcolor = 0;
        // Overwrites any earlier report at the same path.
        StreamWriter file = File.CreateText(html_file);
        file.WriteLine("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01//EN\" \"http://www.w3.org/TR/html4/strict.dtd\">");
		file.WriteLine("<html><head><title>Inventory Levels Re-Order Check</title>");
		file.WriteLine("<style type=\"text/css\">");
		file.WriteLine(".title { margin: 4px 0 10px 0; font-family: sans-serif; font-weight: bold }");
		file.WriteLine(".header { font-weight: bold; font-family: Arial; font-size: 0.9em }");
		file.WriteLine(".grey { background-color: #e0e0e0 }");
		file.WriteLine(".bold { font-weight: bold }");
		file.WriteLine(".reorder { text-decoration: underline }");
		file.WriteLine("</style");
		file.WriteLine("</head><body>");
		file.WriteLine("<div class='title'><span style='font-size: 1.5em'>Inventory Re-Order Check</span>&nbsp;&nbsp;<span>as of {0}</span></div>", now.ToShortDateString());
        file.WriteLine("<table cellspacing=\"0\" cellpadding=\"0\"><tr class=\"header\"><td width=\"190\">Item ID<td width=\"140\">Quantity On Hand<td width='90'>Qty On SO<td width='90'>Qty On PO<td width=\"140\">Ave. Monthly Use<td>Months Left</tr>");
        foreach (comp_class c2 in comp) {
            bool reorder = false;
            string color = "";
            // Components with no use in the window are never listed, which also keeps the division
            // below from running with a zero divisor.
            if (c2.used == 0) continue;
            // Months of supply at the average monthly rate: 500 on hand with 1500 used over 15
            // months gives 100 per month and 5.0 months left. Negative on-hand stock is clamped to
            // 0.
            double months_left = c2.onhand / c2.used * months;
            if (months_left < 0) months_left = 0;
            // Items at or below their minimum stock are always listed. Any other item is listed
            // only if on-hand or use reaches QTY_MINIMUM and months left does not exceed
            // MONTHS_WARNING.
            if (c2.onhand > 0 && c2.onhand <= c2.reorder_qty) {
                reorder = true;
            }
            else {
                if (c2.onhand < QTY_MINIMUM && c2.used < QTY_MINIMUM) continue;
                if (months_left > MONTHS_WARNING) continue;
            }
            // The same row goes to standard output as CSV: the quoted ID with doubled quotes,
            // on-hand, monthly use and months left. Progress messages go to standard error, so the
            // two streams can be separated.
            Console.WriteLine("\"" + c2.ID.Replace("\"","\"\"") + "\"," + c2.onhand.ToString("F0") + "," + (c2.used / months).ToString("F0") + "," + months_left.ToString("F1"));
            // Bold marks rows under MONTHS_CRITICAL or flagged for reorder; rowcolor counts only
            // rows actually written, so the first shown row and every second one after it get the
            // grey class.
            if (months_left < MONTHS_CRITICAL || reorder) color += "bold";
            if ((rowcolor++ & 1) == 0) color += " grey";
            file.Write("<tr class=\"" + color + "\">");
            if (reorder)
                file.Write("<td class='bold reorder'>" + c2.ID.Replace("\"","\"\"") );
            else
                file.Write("<td>" + c2.ID.Replace("\"","\"\"") );
            file.Write( "<td>" + c2.onhand.ToString("F0"));
            // A zero or negative on-order quantity leaves the cell empty so that later columns
            // stay aligned.
            if (c2.onso > 0) file.Write( "<td>" + c2.onso.ToString("F0")); else file.Write( "<td>");
            if (c2.onpo > 0) file.Write( "<td>" + c2.onpo.ToString("F0")); else file.Write( "<td>");
            file.WriteLine("<td>" + (c2.used / months).ToString("F0") + "<td>" + months_left.ToString("F1") + "</tr>");
        }
		file.WriteLine("</table>");
		// The legend shows the MONTHS_CRITICAL value actually used, including any environment
		// override.
		file.WriteLine("<br><span class='grey' style='font-size: 0.7em'><span class='bold'>bold</span> entries are at critical inventory levels (" + MONTHS_CRITICAL.ToString() + " months). &nbsp;&nbsp;<span class='bold reorder'>bold underline</span> entries are below the specified minimum stock level.</div>");
        file.WriteLine("</body></html>");
		file.Close();
		// Opens the finished report with the program the system associates with HTML files; 0 is
		// returned only after that call.
		System.Diagnostics.Process.Start(html_file);
		return 0;
    }
}
