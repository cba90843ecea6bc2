using System;
using System.Collections.Generic;

namespace zenroZo.Codes
{
    /// <summary>Элемент реестра кодов v2: код + аспекты + геометрия + слой</summary>
    internal sealed class CodeElement
    {
        public string Code = "";            // идентификатор элемента: WLB, PIL, COL
        public string Name = "";            // Человекочитаемо
        public string Class = "";           // A/B/C/D
        public string Group = "";           // GEODESY/BUILDING/...
        public string Kind = "";            // pointer/point/line/...
        /// <summary>
        /// CodeProgrammer compares these values with exact case, so "line_3d" would not match.
        /// </summary>
        public string Geometry = "NONE";    // NONE/LINE_3D/.../CIRCLE_3PT
        public List<string> Aspects = new List<string>(); // разрешённые аспекты: V,N,S,C,A,T
        public string Number = "optional";  // none/optional/required
        public string Layer = "";
        public string LayerTarget = "";
        public short Color = 7;
        public string Norm = "";
        public double? PlanMm;              // допуск плана, мм
        public double? ZMm;                 // допуск отметки, мм
        public double? VerticalMmPerM;      // вертикальность, мм/м
        public List<string> Pairs = new List<string>();
        public string Report = "";
        public string Note = "";

        /// <summary>Имя слоя по аспекту: PIL(V)=FACT_PILE_TOP, PIL(S)=FACT_PILE_CUT</summary>
        public readonly Dictionary<string, string> LayerByAspect = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only geometry NONE counts as a point; circles and rectangles do not.
        /// </summary>
        public bool IsPoint { get { return Geometry == "NONE"; } }
        /// <summary>
        /// This is an exact, case-sensitive match: "Required" is not treated as required.
        /// </summary>
        public bool NumberRequired { get { return Number == "required"; } }

        public bool Allows(string aspect)
        {
            // A null or empty aspect is always allowed, so a code written without an aspect
            // passes; otherwise the list is matched ignoring case.
            if (string.IsNullOrEmpty(aspect)) return true;
            for (int i = 0; i < Aspects.Count; i++)
                if (string.Equals(Aspects[i], aspect, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    /// <summary>Именованный код — полная запись наследует аспект и режим</summary>
    internal sealed class CodeAlias
    {
        public string Name = "";
        public string Code = "";
        public string Aspect = "";
    }
}
