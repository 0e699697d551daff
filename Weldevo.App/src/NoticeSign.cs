/*
 * The picture beside a tray notice: a plain notice, a question, or an alert. Ui gives each notice
 * its sign and NoticeArt draws it (green check, amber question mark, red exclamation mark).
 */
namespace Weldevo.App;

public enum NoticeSign
{
    Info,
    Question,
    Alert,
}
