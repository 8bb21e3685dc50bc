using MelreVan.Core.Blocks;

namespace MelreVan.Core.Runtime;

// PLACEHOLDER skeleton so the solution compiles while the real interpreter is written.
public sealed class Interpreter
{
    private readonly PrimeEngine _engine;
    public Interpreter(PrimeEngine engine) { _engine = engine; }
    public PrimeProgram Program { get; private set; } = new();
    public bool IsRunning { get; private set; }
    public ProgramError? Error { get; private set; }
    public IReadOnlyDictionary<string, object> Variables { get; } = new Dictionary<string, object>();
    public double Timer { get; private set; }
    public IReadOnlyList<string> ActiveBlockIds { get; } = new List<string>();
    public event Action<ProgramError>? ErrorRaised;
    public void Load(PrimeProgram p) { Program = p; }
    public void Start() { }
    public void Stop() { }
    public void Tick() { }
}
