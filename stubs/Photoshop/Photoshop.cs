// Stand-in for Adobe Photoshop's Photoshop.exe: does nothing; its identity is in the version resource (Photoshop.csproj).
internal class Photoshop {
    static void Main() { }
}
