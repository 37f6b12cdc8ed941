namespace drariZa;

public enum AppDialogChoice
{
    Cancel,
    Primary,
    Secondary
}

public enum AppDialogKind
{
    Info,
    Warning,
    Question
}
