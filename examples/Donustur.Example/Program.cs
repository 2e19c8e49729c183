/*
 * Lists the actions that apply to the given files, or runs one chosen action on them. Arguments
 * become an action, an optional archive password and absolute file paths. Without an action,
 * catalog choices are printed and the program exits with 0. Otherwise a task goes to the
 * dispatcher with the current preferences and a history store, and its status, outputs, messages
 * and first history entry are printed.
 */
using Donustur.Core.Catalog;
using Donustur.Core.Models;
using Donustur.Core.Services;
using Donustur.Core.Utils;
using Donustur.Engine;

// Kullanım:
//   Donustur.Example DOSYA...                          seçime uyan işlemleri listeler
//   Donustur.Example -a İŞLEM [-p PAROLA] DOSYA...     işlemi ConversionDispatcher ile çalıştırır
string? action = null;
string? password = null;
var files = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    // A trailing "-a" or "-p" has no value, so it falls through and is added as a file path. For
    // example, "x.pdf -a" yields two files and no action.
    if (args[i] == "-a" && i + 1 < args.Length) action = args[++i];
    else if (args[i] == "-p" && i + 1 < args.Length) password = args[++i];
    else files.Add(Path.GetFullPath(args[i]));
}

if (action == null)
{
    foreach (var choice in FormatCatalog.GetChoicesForFiles(files))
    {
        Console.WriteLine($"{choice.Id,-16} {choice.DisplayName,-24} {choice.Description}");
    }
    return 0;
}

var preferences = new PreferencesStore();
var history = new HistoryStore();
var task = new ConversionTask
{
    InputFiles = files,
    TargetActionId = action,
    Options = new ConversionOptions { ArchivePassword = password }
};

var result = await new ConversionDispatcher(preferences.Current, history).ExecuteTaskAsync(task, preferences.Current);

Console.WriteLine($"Durum: {task.Status}");
foreach (var output in result.OutputFiles)
{
    Console.WriteLine($"Çıktı: {output}");
}
if (!string.IsNullOrEmpty(task.CurrentStatusMessage)) Console.WriteLine($"Mesaj: {task.CurrentStatusMessage}");
if (!string.IsNullOrEmpty(result.ErrorMessage)) Console.WriteLine($"Hata: {result.ErrorMessage}");

var entry = history.Entries.FirstOrDefault();
if (entry != null)
{
    Console.WriteLine($"Geçmiş: {entry.FormatSummary}, {FileUtils.FormatBytes(entry.OriginalSizeBytes)} → {FileUtils.FormatBytes(entry.OutputSizeBytes)} ({FileUtils.FormatPercentChange(entry.OriginalSizeBytes, entry.OutputSizeBytes)})");
}

// Geçmiş ve ayarlar arka planda kaydedilir; süreç kayıt bitmeden kapanmasın
await Task.Delay(500);
// Any status other than Completed yields exit code 1.
return task.Status == ConversionTaskStatus.Completed ? 0 : 1;
