/*
 * Pairs an instance name with its type; ToString returns UIName, the name followed by the type in
 * parentheses, so lists show both.
 */
using System;
using priteZaCommon;

namespace quateRo.Model
{
    public class UIInstance
    {
        public string Name { get; set; }
        public string UIName
        {
            get
            {
                return Name + " (" + Type.ToString() + ")";
            }
        }
        public InstanceType Type { get; set; }

        public override string ToString()
        {
            return UIName;
        }
    }
}
