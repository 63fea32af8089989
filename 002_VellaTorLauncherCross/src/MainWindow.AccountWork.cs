namespace VellaTor.Launcher.Cross;

// Admission of background account work, one admission at a time.
public partial class MainWindow
{
    private readonly AccountWorkGate RunAccountWork = new();

    /// <summary>
    /// A permit for one admission check and the work it admits; a second admission waits until the
    /// first permit is disposed, so two admissions never interleave their checks.
    /// </summary>
    private sealed class AccountWorkGate
    {
        private readonly SemaphoreSlim _permits = new(1, 1);

        public IDisposable Enter()
        {
            _permits.Wait();
            return new Permit(_permits);
        }

        private sealed class Permit(SemaphoreSlim permits) : IDisposable
        {
            private int _released;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _released, 1) == 0) permits.Release();
            }
        }
    }
}
