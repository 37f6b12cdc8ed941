/*
 * Dialog results and styles; an unset value reads as Cancel or Info.
 */
namespace drariZa;

public enum AppDialogChoice
{
    Cancel,
    Primary,
    Secondary,
    Tertiary
}

public enum AppDialogKind
{
    Info,
    Warning,
    Question
}
