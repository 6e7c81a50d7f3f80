/// <summary>
/// One entry of Sources/manifest.json: the display name, the file name inside Sources/ (empty
/// when there is no local copy) and the page count shown beside the name.
/// </summary>
internal class Source
{
    public string name { get; set; }
    public string local { get; set; }
    public string pages { get; set; }
}
