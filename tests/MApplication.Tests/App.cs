/*
 * Runs end-to-end cases of the program: each App owns a fresh temp folder, Company writes a
 * company XML file there from the Item, Assembly and Order fragments, and Run starts
 * MApplication.exe under mono with that folder as TMPDIR and that file as PEACHTREE_COMPANY. Run
 * captures stdout, stderr and the exit code, and Html and Row read the report the program leaves
 * in the folder. Months and SalesFor let a test pick sales that give a chosen months-of-stock
 * figure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

// Runs the built MApplication.exe under Mono, as its users do, with a temp folder and a company file of its own.
public class App {
	/// <summary>
	/// Months from January 1 of last year to today; on 1 July that is about 546 days, about 17.9
	/// months.
	/// </summary>
	public static readonly double Months = (DateTime.Today - new DateTime(DateTime.Today.Year - 1, 1, 1)).TotalDays / 30.4368499;
	/// <summary>
	/// InWindow falls inside that span; BeforeWindow is the day before it starts, so its orders
	/// must be left out.
	/// </summary>
	public static readonly DateTime InWindow = DateTime.Today.AddMonths(-1), BeforeWindow = new DateTime(DateTime.Today.Year - 2, 12, 31);
	/// <summary>
	/// A new Guid per App keeps tests from sharing files, and the trailing slash lets file names be
	/// appended directly.
	/// </summary>
	public readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
	public string Out, Err;
	public int Code;

	public App() { Directory.CreateDirectory(Dir); }

	public string Company(params string[] records) {
		// The Name and User attributes make the company count as open with a user logged in;
		// rewriting this same path lets a test change the data between runs.
		File.WriteAllText(Dir + "company.xml", "<Company Name='Test Co' User='Clerk'>" + string.Concat(records) + "</Company>");
		return Dir + "company.xml";
	}
	public static string Order(DateTime date, string item, double qty) {
		return "<SalesOrder><Date>" + date.ToString("yyyy-MM-dd") + "</Date><SOLines><SOLine><Item_ID>" + item + "</Item_ID><Quantity>" + qty + "</Quantity></SOLine></SOLines></SalesOrder>";
	}
	public static string Item(string id, double onhand, double min = 0, double onso = 0, double onpo = 0, bool inactive = false) {
		return "<Item><ID>" + id + "</ID><QuantityOnHand>" + onhand + "</QuantityOnHand><Minimum_Stock>" + min + "</Minimum_Stock><QuantityOnSO>" + onso
			+ "</QuantityOnSO><QuantityOnPO>" + onpo + "</QuantityOnPO><Class>1</Class><isInactive>" + inactive + "</isInactive></Item>";
	}
	/// <summary>
	/// Class 3 marks an assembly; each component's Qty_Needed is per unit sold.
	/// </summary>
	public static string Assembly(string id, params (string component, double qtyNeeded)[] components) {
		return "<Item><ID>" + id + "</ID><Class>3</Class><isInactive>FALSE</isInactive><Components>" + string.Concat(components.Select(c => "<Component><Component_ID>"
			+ c.component + "</Component_ID><Qty_Needed>" + c.qtyNeeded + "</Qty_Needed></Component>")) + "</Components></Item>";
	}
	// The sales over the program's window that leave monthsLeft months of stock.
	public static double SalesFor(double onhand, double monthsLeft) { return Math.Round(onhand * Months / monthsLeft); }

	public App Run(string company, string option = "", params string[] settings) {
		// Removing the four variables drops any values inherited from the test process, so only
		// the settings passed here apply.
		var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MApplication.exe") + "\" " + option) {
			UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
		foreach (string name in new[] { "PEACHTREE_COMPANY", "MONTHS_CRITICAL", "MONTHS_WARNING", "QTY_MINIMUM" }) start.EnvironmentVariables.Remove(name);
		start.EnvironmentVariables["TMPDIR"] = Dir;
		// A null company leaves PEACHTREE_COMPANY unset, so no company is open.
		if (company != null) start.EnvironmentVariables["PEACHTREE_COMPANY"] = company;
		// Each setting is a NAME=VALUE string split at the '='.
		foreach (string setting in settings) start.EnvironmentVariables[setting.Split('=')[0]] = setting.Split('=')[1];
		using (Process process = Process.Start(start)) {
			// Stderr is read asynchronously while stdout is read, so a full buffer on either pipe
			// cannot stall the child.
			var err = process.StandardError.ReadToEndAsync();
			Out = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			Err = err.Result;
			Code = process.ExitCode;
		}
		// Returning this lets a test chain Run(...).Out.
		return this;
	}
	public string Html { get { return File.ReadAllText(Dir + "inventory_levels_check.html"); } }
	// The report's row of an item, or null when it is not listed.
	public string Row(string id) { return Html.Split('\n').FirstOrDefault(line => line.Contains(">" + id + "<td>")); }
}
