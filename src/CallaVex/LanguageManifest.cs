/*
 * Holds a locale, version, signed text and the list of manifest files.
 */
using System.Collections.Generic;

namespace CallaVex {
internal sealed class LanguageManifest {
    public string Locale, Version, SignedText;
    public readonly List<UpdateManifestFile> Files = new List<UpdateManifestFile>();
}
}
