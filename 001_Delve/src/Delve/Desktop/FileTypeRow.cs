using Delve.Core;

namespace Delve.Desktop;

// One row per distinct extension.
internal sealed record FileTypeRow(string Extension, Entry[] Files, long Bytes, long Count);
