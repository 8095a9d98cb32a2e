/*
 * Defines the ordered step kinds for a guided tour.
 */
using System.Windows.Automation;

namespace Recall;

internal enum TourAct { Look, Click, Type, Drag, Say, Done }
