namespace zenroZo;

/// <summary>Уровень замечания проверки по кодам: ошибка или предупреждение.</summary>
internal enum IssueLevel
{
    Error,
    Warning
}
