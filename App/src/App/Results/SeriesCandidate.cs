/*
 * Describes one selectable result variable with its column, labels and stream details; Kind and
 * Unit are computed on each read from the variable through KindNames.Canonical and
 * ResultLabeling.UnitName.
 */
using FENTEVIK.Exchange;

namespace App.Results
{
    internal sealed class SeriesCandidate
    {
        public int Column;
        public ResultVariable Variable;
        public string Category;
        public string Owner;
        public string Label;
        public string LegacyLabel;
        public string StreamEquipmentId;
        public string StreamEquipmentName;
        public string StreamPort;
        public string Kind { get { return KindNames.Canonical(this.Variable.Kind); } }
        public string Unit { get { return ResultLabeling.UnitName(this.Variable.Unit); } }
    }
}
