using System.Collections.Generic;
using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Runtime
{
    /// <summary>One of the engine's services: the kinds it brings back, started with a world, checked on the engine's cadence.</summary>
    public interface IDelveService
    {
        IReadOnlyList<DelveKind> Kinds { get; }

        void Start(DelveEngine engine);

        void Stop(DelveEngine engine);

        /// <summary>Every check; a service sweeps only those of its kinds that are in <paramref name="sweeping"/>.</summary>
        void Check(DelveEngine engine, ISet<DelveKind> sweeping);
    }
}
