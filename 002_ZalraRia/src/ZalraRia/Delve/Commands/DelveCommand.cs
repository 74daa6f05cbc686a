/*
 * Holds one parsed admin command (its verb, named kinds and surface scope), fixed at construction
 * and buildable only within its own assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Delve.Surface;
using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Commands
{
    /// <summary>One parsed admin command.</summary>
    public sealed class DelveCommand
    {
        internal DelveCommand(CommandVerb verb, IReadOnlyList<DelveKind>? kinds = null, SurfaceScope scope = SurfaceScope.All)
        {
            Verb = verb;
            // Null kinds become an empty list, so Kinds is never null.
            Kinds = kinds ?? Array.Empty<DelveKind>();
            Scope = scope;
        }

        public CommandVerb Verb { get; }
        public IReadOnlyList<DelveKind> Kinds { get; }
        public SurfaceScope Scope { get; }
    }
}
