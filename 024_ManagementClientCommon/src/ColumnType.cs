/*
 * Kinds of content a list column can show, one value per column.
 */
namespace Management.ClientCommon
{
    public enum ColumnType
    {
        Text,
        ProgressBar,
        Icon,
        IconWithText,
        CheckBox
    }
}
