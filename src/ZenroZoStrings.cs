namespace zenroZo
{
    /// <summary>Строки интерфейса, общие для нескольких диалогов.</summary>
    public static class ZenroZoStrings
    {
        public const string DialogLayersTitle = "Выбор слоёв";
        public const string LayerCheckAll = "Все";
        public const string LayerCheckNone = "Ничего";
    }
}
