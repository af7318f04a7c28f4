namespace CallaVex {
/// <summary>
/// One locale's update manifest. Files starts empty and is never reassigned.
/// </summary>
internal sealed class LanguageManifest {
    public string Locale, Version, SignedText;
    public readonly System.Collections.Generic.List<UpdateManifestFile> Files =
        new System.Collections.Generic.List<UpdateManifestFile>();
}
}
