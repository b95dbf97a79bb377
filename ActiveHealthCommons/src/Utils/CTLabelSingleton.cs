/*
 * Decodes a 14-character CT label into commodity type, assembly code, revision, supplier code and
 * manufacture week. A static table maps the first character to a commodity name. Instance hands
 * out one lazily created object, whose GetCTLabelInfo builds a new CTLabelInfo on each call, and
 * all parsing happens in that constructor.
 */
using System;
using System.Collections.Generic;

namespace IXVEVO.ActiveHealth.Commons.Utils
{
    public sealed class CTLabelSingleton
    {
        /// <summary>
        /// Filled by the static constructor before any member runs. Keys are single characters
        /// compared case-sensitively, so "r" does not match "R", and characters such as 0, I, O, S
        /// and V have no entry.
        /// </summary>
        static Dictionary<String, String> COMMODITY_CODES = new Dictionary<string, string>();

        static CTLabelSingleton() {
            COMMODITY_CODES.Add("1", "Floppy Drive");
            COMMODITY_CODES.Add("2", "Hard Drive");
            COMMODITY_CODES.Add("3", "Monitor");
            COMMODITY_CODES.Add("4", "Tape Drive");
            COMMODITY_CODES.Add("5", "Power Supply");
            COMMODITY_CODES.Add("6", "Battery");
            COMMODITY_CODES.Add("7", "ODD (CD ROM, DVD or DVD/CD Combo )");
            COMMODITY_CODES.Add("8", "Sheetmetal");
            COMMODITY_CODES.Add("9", "Plastics");
            COMMODITY_CODES.Add("A", "Fan");
            COMMODITY_CODES.Add("B", "Keyboard");
            COMMODITY_CODES.Add("C", "LCD Display Module");
            COMMODITY_CODES.Add("D", "Multimedia");
            COMMODITY_CODES.Add("E", "Electro-Mechanical");
            COMMODITY_CODES.Add("F", "Input Device");
            COMMODITY_CODES.Add("G", "Communication Device");
            COMMODITY_CODES.Add("H", "Media");
            COMMODITY_CODES.Add("J", "I/R Device");
            COMMODITY_CODES.Add("K", "Networking/Internet");
            COMMODITY_CODES.Add("L", "Super Midas Chassis/Barebone");
            COMMODITY_CODES.Add("M", "Printer");
            COMMODITY_CODES.Add("N", "inactive DVD or DVD/CD Combo");
            COMMODITY_CODES.Add("P", "PCA");
            COMMODITY_CODES.Add("Q", "Chassis Drawer");
            COMMODITY_CODES.Add("R", "Memory Module");
            COMMODITY_CODES.Add("T", "Processor");
            COMMODITY_CODES.Add("U", "Solid State Drive (SSD)");
            COMMODITY_CODES.Add("W", "Power Adapters");
        }

        /// <summary>
        /// Created on the first read of Instance and reused afterwards; the object holds no state
        /// of its own.
        /// </summary>
        private static CTLabelSingleton _instance;

        public static CTLabelSingleton Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CTLabelSingleton();
                }
                return _instance;
            }
        }

        public CTLabelInfo GetCTLabelInfo(string ctNumber) {
            return new CTLabelInfo(ctNumber);
        }

        public class CTLabelInfo
        {
            /// <summary>
            /// Hidden so that a CTLabelInfo can only be built from a label string.
            /// </summary>
            private CTLabelInfo()
            {
            }

            /// <summary>
            /// Fields sit at fixed positions: 0 is the commodity, 1-4 the assembly, 5-6 the
            /// revision, 7-8 the supplier and 9-10 the manufacture week code; 11-13 are not read.
            /// For "R1234AB5607ZZZ" this gives Memory Module, 1234, AB, 56 and week code 07.
            /// </summary>
            public CTLabelInfo(string ctLabel)
            {
                // A null or wrong-length label sets every text field to NA and the week to a fixed
                // default date, so callers never get a null property.
                if (!IsValidCtLabel(ctLabel))
                {
                    CommodityType = "NA";
                    AssemblyCode = "NA";
                    RevisionLevel = "NA";
                    SupplierCode = "NA";
                    ManufactureWeek = new DateTime(2000, 1, 3);
                    return;
                }

                string commodityName;
                // An unknown first character leaves commodityName null. For example, "Z..." gives
                // "Invalid commodity code -> Z".
                COMMODITY_CODES.TryGetValue(ctLabel.Substring(0, 1), out commodityName);
                CommodityType = commodityName ?? "Invalid commodity code -> " + ctLabel.Substring(0, 1);
                AssemblyCode = ctLabel.Substring(1, 4) ?? "NA";
                RevisionLevel = ctLabel.Substring(5, 2) ?? "NA";
                SupplierCode = ctLabel.Substring(7, 2) ?? "NA";
                ManufactureWeek = ManufactureDateUtils.GetDateTimeForManufactureWeekCode(ctLabel.Substring(9, 2));
            }

            /// <summary>
            /// Checks only for null and a length of 14, not the characters, so any 14-character
            /// string passes and is parsed by position.
            /// </summary>
            public bool IsValidCtLabel(string ctLabel)
            {
                return ctLabel != null && ctLabel.Length == 14;
            }

            public String CommodityType { get; private set; }

            public String AssemblyCode { get; private set; }

            public String RevisionLevel { get; private set; }

            public String SupplierCode { get; private set; }

            public DateTime ManufactureWeek { get; private set; }
        }
    }
}
