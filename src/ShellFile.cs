/*
 * Finds Explorer items for one Explorer window handle through the Shell.Application COM object,
 * using late-bound dynamic calls. Each public method creates its own Shell.Application instance,
 * walks its Windows collection and picks the window whose HWND equals the handle passed in.
 * SelectedPaths and SelectedPath read that window's selection. PathAtPoint first uses UI
 * Automation to get the item name under a screen point, then looks that name up in the folder the
 * window shows. Errors are swallowed, so callers get an empty list or null instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Runtime.InteropServices.ComTypes;
namespace Recall
{ 
public static class ShellFile
{
   

    /// <summary>Paths of every currently selected item in an Explorer window.</summary>
    public static List<string> SelectedPaths(IntPtr explorerHwnd)
    {
        var paths = new List<string>();
        
            // The outer catch means a missing or failing COM server returns whatever was collected
            // so far, possibly an empty list.
            try
        {
            
            var t = Type.GetTypeFromProgID("Shell.Application");
            if (t == null) return paths;
            dynamic shellApp = Activator.CreateInstance(t)!;
            dynamic windows = shellApp.Windows();
            int count = (int)windows.Count;
            for (int i = 0; i < count; i++)
            {
                var w = windows.Item(i);
                // The comparison on a dynamic value yields a dynamic result, so it is cast to bool
                // for the if.
                if ((bool)(w != null))
                {
                    try
                    {
                        // HWND is converted through long to nint so it can be compared with the
                        // given handle.
                        if ((nint)(long)w.HWND != explorerHwnd) continue;
                        var doc = w.Document;     // IShellFolderViewDual
                        if (doc == null) continue;
                        var items = doc.SelectedItems();  // FolderItems
                        if (items == null) continue;
                        int n = (int)items.Count;
                        for (int j = 0; j < n; j++)
                        {
                            // A per-item catch skips an item whose Path cannot be read, and the
                            // remaining items are still added.
                            try { paths.Add((string)items.Item(j).Path); }
                            catch { }
                        }
                        // Returns after the first matching window, so only that window's selection
                        // is reported.
                        return paths;
                    }
                    catch { }
                }
           
        }
            
        }
        catch { }
        return paths;
    }

    /// <summary>
    /// Path of the first selected item in an Explorer window, falling back to
    /// the focused item.
    /// </summary>
    public static string? SelectedPath(IntPtr explorerHwnd)
    {
        try
        {
            var t = Type.GetTypeFromProgID("Shell.Application");
            if (t == null) return null;
            dynamic shellApp = Activator.CreateInstance(t)!;
            dynamic windows = shellApp.Windows();
            int count = (int)windows.Count;
            for (int i = 0; i < count; i++)
            {
                var w = windows.Item(i);
                if ((bool)(w != null))
                {
                    try
                    {
                        if ((nint)(long)w.HWND != explorerHwnd) continue;
                        var doc = w.Document;
                        if (doc == null) continue;
                        // Pass 1: SelectedItems()
                        try
                        {
                            var items = doc.SelectedItems();
                            // Pass 1 returns only index 0 of a non-empty selection.
                            if (items != null && items.Count > 0) return (string?)items.Item(0).Path;
                        }
                        catch { }
                        // Pass 2: FocusedItem
                        try
                        {
                            // Reached only when the selection is empty or could not be read.
                            dynamic fi = doc.FocusedItem;
                            if ((bool)(fi != null)) return (string?)fi.Path;
                        }
                        catch { }
                    }
                    catch { }
                }
            }
        }
        catch { }
        // Null when no window matches or the matching window has neither a selection nor a focused
        // item.
        return null;
    }

    /// <summary>
    /// Try to read the path of whatever Explorer item is at the given screen
    /// point. Wraps the TreeWalker + Shell.Application dynamic-dispatch dance
    /// in a single helper so the public API stays clean.
    /// </summary>
    public static string? PathAtPoint(IntPtr explorerHwnd, int x, int y)
    {
        // --- Phase 1: UIA walk to get the item's name (filename) ---
        string? name = null;
        try
        {
            var walker = System.Windows.Automation.TreeWalker.ControlViewWalker;
            var el = System.Windows.Automation.AutomationElement.FromPoint(new System.Windows.Point(x, y));
            // Climbs at most six ancestors from the hit element. For example, a hit on a cell
            // inside a row moves up to the row's ListItem or DataItem, whose Name is taken.
            for (int d = 0; el != null && d < 6; d++)
            {
                var ct = el.Current.ControlType;
                if (ct == System.Windows.Automation.ControlType.ListItem
                 || ct == System.Windows.Automation.ControlType.DataItem)
                {
                    name = el.Current.Name;
                    break;
                }
                // Reaching the List or Tree container first means the point is not over an item,
                // so the walk stops with no name.
                if (ct == System.Windows.Automation.ControlType.List
                 || ct == System.Windows.Automation.ControlType.Tree)
                    break;
                el = walker.GetParent(el);
            }
        }
        catch { }

        // Without a name, the Shell lookup is skipped.
        if (string.IsNullOrWhiteSpace(name)) return null;

        // --- Phase 2: find the item with that name in the folder Explorer is showing ---
try
{
    var t = Type.GetTypeFromProgID("Shell.Application");
    if (t == null) return null;
    dynamic sa = Activator.CreateInstance(t)!;
    dynamic sw = sa.Windows();
    int sc = (int)sw.Count;
    for (int i = 0; i < sc; i++)
    {
        var wi = sw.Item(i);
        if ((bool)(wi != null))
        {
            try
            {
                if ((nint)(long)wi.HWND != explorerHwnd) continue;
                // Compares against every item in the shown folder. The first item whose Name
                // equals the UI Automation name, ignoring case, supplies the path; no match falls
                // through to null.
                dynamic items = wi.Document.Folder.Items();
                int n = (int)items.Count;
                for (int j = 0; j < n; j++)
                {
                    var item = items.Item(j);
                    if (item != null && string.Equals((string?)item.Name, name, StringComparison.OrdinalIgnoreCase))
                        return (string?)item.Path;
                }
            }
            catch { }
        }
    }
}
catch { }

        return null;
    }
    
}
}
