// Does the caller's part of one import: example <database file> <sheet.xlsx> [zip or -] [user id] [submit]
using System;
using System.Configuration;
using System.IO;
using Microsoft.Data.Sqlite;
using Pims;
using Renraro.ImporterCommon;
using Renraro.ImporterSupplierItems;
using Renraro.ImporterSupplierItems.Statistics;
using Renraro.Model.ImporterSupplierItems;
using Renraro.Model.SupplierPortal;

// Fewer than two arguments leaves no database or sheet. Exit code 2 marks a usage error, apart
// from 1 for a failed import.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: example <database file> <sheet.xlsx> [zip or -] [user id] [submit]");
    return 2;
}
var connectionStringSettings = new ConnectionStringSettings("pims", $"Data Source={args[0]}");
// A missing database file is created when the connection opens, then filled with the schema and
// sample SQL beside the executable, run as one batch. An existing file is used as it is.
if (!File.Exists(args[0]))
{
    using var connection = new SqliteConnection(connectionStringSettings.ConnectionString);
    connection.Open();
    using var command = connection.CreateCommand();
    command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql"))
        + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Sample.sql"));
    command.ExecuteNonQuery();
}
// The fourth argument is the user id, 1 by default; int.Parse throws on anything that is not a
// number.
var sesInfo = new SesInfo(connectionStringSettings, args.Length > 3 ? int.Parse(args[3]) : 1);
// Items become Submitted only when the fifth argument is exactly "submit".
var settings = new ImportSupplierItemsSettings
{
    BaseFeatureName = "Product",
    WantedNewItemStatus = args.Length > 4 && args[4] == "submit" ? SupplierItemStatus.Submitted : SupplierItemStatus.Draft
};
var statistics = new SupplierItemsStatistics();
using var sheet = File.OpenRead(args[1]);
// "-" skips the zip while still allowing the later arguments to be given.
using var zip = args.Length > 2 && args[2] != "-" ? File.OpenRead(args[2]) : null;
try
{
    var result = await ImporterSupplierItems.ImportFromExcelFileWithBinaries(sesInfo, sheet, zip, settings, Invoker.Api, statistics);
    Console.WriteLine(result.ToDisplayString());
    return 0;
}
catch (PCommonBaseException e)
{
    Console.WriteLine($"{e.GetType().Name}: {e.Message}");
    return 1;
}
finally
{
    // The statistics are printed after both a success and a handled failure.
    Console.WriteLine(statistics);
}
