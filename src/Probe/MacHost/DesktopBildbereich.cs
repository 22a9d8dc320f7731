namespace ElvaVik.Probe.MacHost;

/// <summary>Ein Rechteck des Desktops in Punkten: Ursprung und Größe.</summary>
internal readonly record struct DesktopBildbereich(double X, double Y, double Breite, double Hoehe);
