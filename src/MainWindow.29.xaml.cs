using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using WPoint = System.Windows.Point;

namespace Recall;

public partial class MainWindow : Window
{
    // Resolve the query's words to the CHAINS they name, for the rail.
    // With the chain nominator off, or for a date query, chains are matched by name
    // and kept only when routable; otherwise the nominator picks them.
    private List<Chain> RailNamedChains(string query, IReadOnlyDictionary<long, int> evidence = null)
    {
        // A date query always takes the name-matching path even with the nominator on; the
        // evidence argument is used only by the nominator path.
        if (!Store.UseChainNominator || ParseRange(query) != null)
            return _store.ChainsMatchingName(query)
                .Where(c => RoutableChain(c.Title)).ToList();
        return NominatedChains(query, evidence);
    }

    // The exact-title gate's key: lowercase, punctuation stripped, words joined with
    // single spaces — so "2010_Toyota_Highlander" and "2010 toyota highlander" compare equal.
    private static string JudgeNameKey(string title)
    {
        // Any run of characters that is neither a letter nor a decimal digit splits tokens, so
        // underscores, hyphens and apostrophes all act as separators; a null title yields an empty
        // key.
        var toks = Regex.Split((title ?? "").ToLowerInvariant(), @"[^\p{L}\p{Nd}]+")
                        .Where(t => t.Length > 0);
        return string.Join(' ', toks);
    }

    #region Search switches

    // The switch a/b line's value vocabulary: gate / nominator / subject / new /
    // all / picbar, each ON or OFF.
    private static bool SetSearchSwitch(string name, bool on)
    {
        switch (name)
        {
            case "gate":      Store.KindWordGate = on; return true;
            case "nominator": Store.UseChainNominator = on; return true;
            case "subject":   SubjectWordsGate = on; return true;
            // "new" sets the nominator and subject gate together but leaves the kind-word gate and
            // the picture floor untouched.
            case "new":       Store.UseChainNominator = on; SubjectWordsGate = on; return true;
            // ON raises the floor to 0.036; OFF restores 0.032.
            case "picbar":    PicBestFloor = on ? 0.036f : 0.032f; return true;
            case "all":
                Store.KindWordGate = on; Store.UseChainNominator = on;
                SubjectWordsGate = on; PicBestFloor = on ? 0.036f : 0.032f;
                return true;
        }
        // Names are matched case-sensitively; an unknown name changes nothing and reports false.
        return false;
    }
    #endregion

}
