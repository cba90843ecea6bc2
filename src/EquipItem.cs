namespace zenroZo
{
    /// <summary>
    /// A verified instrument of the equipment list (EquipStore keeps them in the drawing, EquipPanel
    /// edits them, the documents list the ones marked "В док.").
    /// </summary>
    public class EquipItem
    {
        public string Type { get; set; } = "";
        public string Model { get; set; } = "";
        public string Serial { get; set; } = "";
        public string Accuracy { get; set; } = "";
        public string CertNo { get; set; } = "";
        public string CheckDate { get; set; } = "";
        /// <summary>Действительно до, dd.MM.yyyy.</summary>
        public string ValidTo { get; set; } = "";
        public string Owner { get; set; } = "";
        public string Note { get; set; } = "";
        public bool InDocs { get; set; }
    }
}
