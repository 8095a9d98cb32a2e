namespace Recall;

public partial class MainWindow
{
    /// <summary>What the window keeps between runs, loaded once the vault is open: the never-record
    /// list (every capture and the work history check it) and the favourites shelf.</summary>
    private void RestoreSavedLists()
    {
        try { Privacy.Load(_store); } catch (Exception ex) { Log.Write("[start] never-record list: " + ex.Message); }
        try { LoadFavourites(); BuildFavShelf(); } catch (Exception ex) { Log.Write("[start] favourites: " + ex.Message); }
    }
}
