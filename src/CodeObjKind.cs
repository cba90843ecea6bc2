namespace zenroZo;

/// <summary>Вид объекта библиотеки кодов. Порядок значений задаёт сортировку: линии перед точками.</summary>
internal enum CodeObjKind
{
    Line,
    Point
}
