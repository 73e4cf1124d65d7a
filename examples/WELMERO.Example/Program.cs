using WELMERO.Core.Models;
using WELMERO.Core.Services;
using WELMERO.Infrastructure.Files;
using WELMERO.Infrastructure.Repositories;
using WELMERO.Infrastructure.Storage;
using WELMERO.Stubs;

// An example of how a caller joins the library's classes, on a new data folder.
if (args.Length != 1)
{
    Console.Error.WriteLine("Uso: WELMERO.Example <carpeta de datos nueva>");
    return 1;
}

// The argument is made absolute once, so every path built below sits under the same resolved
// folder.
var dataDirectory = Path.GetFullPath(args[0]);
var connectionFactory = new SqliteConnectionFactory(Path.Combine(dataDirectory, "library.db"));
// Folder images go to a directory inside the data folder. A restore deletes that whole directory,
// so it must point at nothing else.
var textBoxRepository = new SqliteTextBoxRepository(connectionFactory, Path.Combine(dataDirectory, "FolderAssets"));
var textBoxes = new TextBoxService(textBoxRepository, new MemoryClipboardService());
var categories = new CategoryService(textBoxRepository);
var folders = new FolderService(new SqliteFolderRepository(connectionFactory));
var settings = new SqliteSettingsRepository(connectionFactory);
var bulkImport = new BulkImportService(new CsvBulkImportFileService(), textBoxRepository);
// Safety backups written during a restore land in Backups inside the data folder rather than in
// the default path.
var backups = new LibraryBackupService(textBoxRepository, new JsonLibraryBackupFileService(Path.Combine(dataDirectory, "Backups")));

await textBoxes.InitializeAsync();
await folders.InitializeAsync();

var greeting = await textBoxes.CreateAsync("Saludo", "Correo", "Hola, ¿qué tal?");
// This category differs from the first only in casing. The repository's case-insensitive lookup
// resolves it to the same row, so one name is listed.
var signature = await textBoxes.CreateAsync("Firma", "correo", "Atentamente,\nAna");
Console.WriteLine($"Categorías: {string.Join(", ", (await categories.ListAsync()).Select(x => x.Name))}");

var folder = await folders.CreateAsync("Privada");
await folders.MoveTextBoxAsync(signature.Id, folder.Id);
await folders.SetPasswordAsync(folder.Id, "clave1");
folders.Lock(folder.Id);
// Single() throws unless the listing holds exactly one folder, which holds on a new data folder.
Console.WriteLine($"Carpeta \"{folder.Name}\": {(await folders.ListAsync(null, FolderSortMode.NameAscending)).Single().TextBoxCount} caja(s), bloqueada");

async Task PrintAccessibleAsync(string label) =>
    Console.WriteLine($"Búsqueda {label}: {string.Join(", ", (await folders.SearchAccessibleAsync(null, null, TextBoxSortMode.NameAscending)).Select(x => x.Title))}");
await PrintAccessibleAsync("antes de desbloquear");
Console.WriteLine($"Desbloqueo: {await folders.UnlockAsync(folder.Id, "clave1")}");
await PrintAccessibleAsync("después de desbloquear");

textBoxes.Copy(greeting);
Console.WriteLine($"Portapapeles: {textBoxes.ReadClipboardText()}");

var templatePath = Path.Combine(dataDirectory, "plantilla.csv");
await bulkImport.WriteTemplateAsync(templatePath);
Console.WriteLine($"Plantilla {templatePath}: {(await File.ReadAllLinesAsync(templatePath))[0]}");

var backupPath = Path.Combine(dataDirectory, "respaldo.json");
await backups.ExportAsync(backupPath);
// The box is deleted after the export, so the file and the library differ when the restore runs.
await textBoxes.DeleteAsync(greeting.Id);
var backup = await backups.ReadAsync(backupPath);
// Folders defaults to null in LibraryBackup, so a file without a folder list prints 0.
Console.WriteLine($"Respaldo {backupPath}: {backup.Categories.Count} categoría(s), {backup.TextBoxes.Count} caja(s), {backup.Folders?.Count ?? 0} carpeta(s)");
var safetyBackupPath = await backups.RestoreAsync(backup);
Console.WriteLine($"Restaurado, con respaldo de seguridad en {safetyBackupPath}");
await PrintAccessibleAsync("tras restaurar");
return 0;
