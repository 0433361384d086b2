namespace MelviRix.Data.Engine
{
    /// <summary>
    /// A part of the engine with its own life: started when the engine initializes, stopped by
    /// its Finalizer, and given every engine OnExecute count in between.
    /// </summary>
    public abstract class BaseModule : IExecutable
    {
        public virtual void Start()
        {
        }

        public virtual void Stop()
        {
        }

        public virtual void OnExecute(long count)
        {
        }
    }

    /// <summary>
    /// Runs the process-wide BaseTime clock while the engine runs.
    /// </summary>
    public class BaseTimeModule : BaseModule
    {
        public override void Start()
        {
            BaseTime.Initialize();
        }

        public override void Stop()
        {
            BaseTime.Finialize();
        }
    }
}
