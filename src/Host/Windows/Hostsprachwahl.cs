/*
 * Defines the nine language choices available to the host interfaces.
 */
namespace ElvaVik.Host.Windows;

/// <summary>Die Sprachwahl der Host-Oberflächen.</summary>
public enum Hostsprachwahl
{
    /// <summary>
    /// Members are numbered zero to eight in declaration order.
    /// </summary>
    Deutsch, Englisch, Franzoesisch, Italienisch, Spanisch,
    Niederlaendisch, Polnisch, Schwedisch, Ukrainisch,
}
