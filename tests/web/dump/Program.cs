using MelreVan.Core;
using MelreVan.Core.Lessons;

// One line per program: "name<TAB>PrimeProgram JSON".
foreach (var s in Samples.All) Console.WriteLine($"sample {s.Key}\t{s.Program.ToJson()}");
foreach (var l in LessonCatalog.All) Console.WriteLine($"lesson {l.Number}\t{l.Solution.ToJson()}");
