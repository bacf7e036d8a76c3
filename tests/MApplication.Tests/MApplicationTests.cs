/*
 * Each test builds its own App, runs the program against a small company and checks the stdout
 * lines, the HTML report rows, stderr and the exit code.
 */
using System;
using System.IO;
using Xunit;
using static App;

public class MApplicationTests {
	[Fact]
	public void ExportsAndListsItemsToReorder() {
		var app = new App();
		app.Run(app.Company(Item("BOLT", 1000), Item("NUT", 1000), Assembly("KIT", ("BOLT", 4), ("NUT", 2)),
			Order(InWindow, "BOLT", 1000), Order(InWindow, "KIT", 5000), Order(BeforeWindow, "BOLT", 100000)));
		Assert.True(File.Exists(app.Dir + "peachtree_sales_orders.xml") && File.Exists(app.Dir + "peachtree_inventory.xml"));
		// BOLT's usage is its own 1000 plus 5000 KITs at 4 each, 21000; the BeforeWindow order of
		// 100000 is not counted.
		double used = 1000 + 5000 * 4;
		// With Months at 17.9, use is 21000 / 17.9 = 1173 a month and months left are 1000 / 21000
		// * 17.9 = 0.9.
		string use = (used / Months).ToString("F0"), left = (1000 / used * Months).ToString("F1");
		// NUT is used only through KIT, 5000 * 2 = 10000, leaving 0.1 * Months of stock.
		Assert.Equal("\"BOLT\",1000," + use + "," + left + "\n\"NUT\",1000," + (10000 / Months).ToString("F0") + "," + (0.1 * Months).ToString("F1") + "\n", app.Out);
		// Zero quantities on sales and purchase orders show as empty cells.
		Assert.EndsWith("<td>BOLT<td>1000<td><td><td>" + use + "<td>" + left + "</tr>", app.Row("BOLT"));
	}

	[Fact]
	public void SkipsExportWithinTheHourUnlessForced() {
		var app = new App();
		string company = app.Company(Item("BOLT", 1000), Order(InWindow, "BOLT", SalesFor(1000, 2)));
		string first = app.Run(company).Out;
		Assert.Contains("BOLT", first);
		// The new data leaves one month instead of two, but a run within the hour reuses the
		// earlier export and prints the same output; /f exports again and picks up the change.
		app.Company(Item("BOLT", 1000), Order(InWindow, "BOLT", SalesFor(1000, 1)));
		Assert.Equal(first, app.Run(company).Out);
		Assert.NotEqual(first, app.Run(company, "/f").Out);
	}

	[Fact]
	public void NoExportReportsFromTheFilesThere() {
		var app = new App();
		string first = app.Run(app.Company(Item("BOLT", 1000), Order(InWindow, "BOLT", SalesFor(1000, 2)))).Out;
		// The sales export is made two hours old; /n still reports from the files already in the
		// folder, even with no company set.
		File.SetLastWriteTime(app.Dir + "peachtree_sales_orders.xml", DateTime.Now.AddHours(-2));
		app.Run(null, "/n");
		Assert.Contains("NO EXPORT", app.Err);
		Assert.Contains("BOLT", first);
		Assert.Equal(first, app.Out);
	}

	[Fact]
	public void OtherOptionPrintsUsage() {
		var app = new App().Run(null, "/x");
		Assert.Contains("Add /n to skip export. Add /f to force export.", app.Err);
		Assert.Equal(1, app.Code);
	}

	[Fact]
	public void StopsWhenNoCompanyIsOpenOrNoUserIsLoggedIn() {
		var app = new App();
		// An empty User counts as no user logged in, the same as having no company file.
		File.WriteAllText(app.Dir + "nobody.xml", "<Company Name='Test Co' User=''/>");
		foreach (string company in new[] { null, app.Dir + "nobody.xml" }) {
			app.Run(company);
			Assert.Contains("Company is not open or user not logged in.", app.Err);
			Assert.Equal(1, app.Code);
			Assert.False(File.Exists(app.Dir + "peachtree_sales_orders.xml"));
		}
	}

	[Fact]
	public void SettingsChangeWhichItemsAreListedOrBold() {
		var app = new App();
		string company = app.Company(Item("SLOW", 1200), Order(InWindow, "SLOW", SalesFor(1200, 12)),
			Item("MID", 1200), Order(InWindow, "MID", SalesFor(1200, 5)),
			Item("SMALL", 50), Order(InWindow, "SMALL", SalesFor(50, 2)));
		// SLOW's 12 months fall under a 13-month warning, MID's 5 months under a 6-month critical,
		// and SMALL's 50 on hand meets the 50 minimum.
		app.Run(company, "", "MONTHS_WARNING=13", "MONTHS_CRITICAL=6", "QTY_MINIMUM=50");
		Assert.NotNull(app.Row("SLOW"));
		Assert.StartsWith("<tr class=\"bold", app.Row("MID"));
		Assert.NotNull(app.Row("SMALL"));
		// Values that do not parse leave SLOW and SMALL off the report and MID not bold.
		app.Run(company, "/f", "MONTHS_WARNING=x", "MONTHS_CRITICAL=x", "QTY_MINIMUM=x");
		Assert.Null(app.Row("SLOW"));
		Assert.DoesNotContain("bold", app.Row("MID"));
		Assert.Null(app.Row("SMALL"));
	}

	[Fact]
	public void ReportRules() {
		var app = new App();
		// LOW has 20 months left but is under its minimum of 100; CRIT has one month left; OFF is
		// inactive; IDLE is under its minimum but has no sales.
		app.Run(app.Company(Item("LOW", 40, min: 100, onso: 5, onpo: 7), Order(InWindow, "LOW", SalesFor(40, 20)),
			Item("CRIT", 1000), Order(InWindow, "CRIT", SalesFor(1000, 1)),
			Item("OFF", 1000, inactive: true), Order(InWindow, "OFF", SalesFor(1000, 1)),
			Item("IDLE", 1000, min: 2000),
			Item(".", 1000), Order(InWindow, ".", SalesFor(1000, 1))));
		Assert.Contains("<td class='bold reorder'>LOW<td>40<td>5<td>7<td>", app.Row("LOW"));
		Assert.StartsWith("<tr class=\"bold", app.Row("CRIT"));
		Assert.Contains("<td>CRIT<td>1000<td><td><td>", app.Row("CRIT"));
		foreach (string id in new[] { "OFF", "IDLE", "." }) Assert.Null(app.Row(id));
		// Only LOW and CRIT are printed, one line each.
		Assert.Equal(2, app.Out.Split('\n').Length - 1);
	}
}
