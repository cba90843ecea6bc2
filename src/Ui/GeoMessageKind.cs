namespace zenroZo.Ui;

// Tipo de mensaje del dialogo ZENROZO.
public enum GeoMessageKind
{
    Info,
    Warning,
    Error,
    /// <summary>
    /// Asks the user for confirmation, unlike the three notices above.
    /// </summary>
    Question,
}
