// Stands in for WiX (WixToolset.BootstrapperApplicationApi): the base of a bootstrapper
// application, with the engine's events that the setup program listens to.
namespace WixToolset.BootstrapperApplicationApi;

public abstract class BootstrapperApplication
{
    public event EventHandler<DetectPackageCompleteEventArgs>? DetectPackageComplete;
    public event EventHandler<DetectCompleteEventArgs>? DetectComplete;
    public event EventHandler<PlanMsiPackageEventArgs>? PlanMsiPackage;
    public event EventHandler<PlanCompleteEventArgs>? PlanComplete;
    public event EventHandler<CacheBeginEventArgs>? CacheBegin;
    public event EventHandler<ExecutePackageBeginEventArgs>? ExecutePackageBegin;
    public event EventHandler<ExecuteProgressEventArgs>? ExecuteProgress;
    public event EventHandler<ExecutePackageCompleteEventArgs>? ExecutePackageComplete;
    public event EventHandler<ExecuteCompleteEventArgs>? ExecuteComplete;
    public event EventHandler<ApplyCompleteEventArgs>? ApplyComplete;

    /// <summary>Called once, before <see cref="Run"/>, with the engine and the command.</summary>
    protected virtual void OnCreate(CreateEventArgs args)
    {
    }

    /// <summary>Runs the application; the engine keeps answering until Quit.</summary>
    protected abstract void Run();

    internal void Create(CreateEventArgs args) => OnCreate(args);

    internal void Start() => Run();

    internal void Raise(DetectPackageCompleteEventArgs e) => DetectPackageComplete?.Invoke(this, e);
    internal void Raise(DetectCompleteEventArgs e) => DetectComplete?.Invoke(this, e);
    internal void Raise(PlanMsiPackageEventArgs e) => PlanMsiPackage?.Invoke(this, e);
    internal void Raise(PlanCompleteEventArgs e) => PlanComplete?.Invoke(this, e);
    internal void Raise(CacheBeginEventArgs e) => CacheBegin?.Invoke(this, e);
    internal void Raise(ExecutePackageBeginEventArgs e) => ExecutePackageBegin?.Invoke(this, e);
    internal void Raise(ExecuteProgressEventArgs e) => ExecuteProgress?.Invoke(this, e);
    internal void Raise(ExecutePackageCompleteEventArgs e) => ExecutePackageComplete?.Invoke(this, e);
    internal void Raise(ExecuteCompleteEventArgs e) => ExecuteComplete?.Invoke(this, e);
    internal void Raise(ApplyCompleteEventArgs e) => ApplyComplete?.Invoke(this, e);
}
