using System;

namespace ZalraRia.Cyribex.Contracts
{
    /// <summary>
    /// The contract of the "cyribex.delve.admin" capability: a function from an operation and its
    /// arguments to whether it was handled and the reply lines.
    /// </summary>
    public static class DelveAdminContract
    {
        public static readonly Version ContractVersion = new Version(1, 0);
    }
}
