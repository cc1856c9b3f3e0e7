using DrabeRen;

/// <summary>
/// The project's script: the editor registers this world logic when the project loads, and calls
/// Reload before it replaces it with a rebuilt one.
/// </summary>
public class Main : WorldLogic
{
    public override int init()
    {
        Log.message("Main.init\n");
        return 1;
    }

    public void Reload()
    {
        Log.message("Main.Reload\n");
    }
}
