using System.Collections.Generic;

namespace MelreVan.Core.Build
{
    /// <summary>What kids must fix before the run button is enabled.</summary>
    public sealed record BuildCheck(bool CanDrive, IReadOnlyList<string> Errors, IReadOnlyList<string> Notes);
}
