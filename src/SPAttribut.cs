/*
 * Describes one selectable attribute of an item type and keeps its sort, sequence, read-only and
 * expression state as WPF dependency properties, so bound controls see changes. The one-letter
 * code in ATTRIBUTIONTYPE drives both the public AttributeType and the private filter data type
 * that FilterExpression passes with SQL to Filter.MakeFilterSql. Setting SortOrder to None clears
 * the three sort detail properties through a change callback. Clone copies a chosen subset of
 * fields, gives the copy an empty SPFilter and shares the enum items and LUTRelation with the
 * original.
 */
using Spi.Core.Locale.Localization;
using Spi.Services.Contracts.Query;
using JALVAVEL.QueryEngine.Utils;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace JALVAVEL.QueryEngine
{
    public class SPAttribut : DependencyObject
    {
        public SPAttribut()
        {
            EnumItems = new ObservableCollection<EnumItem>();
            Filter = new SPFilter();
        }

        #region Properties

        public int ID { get; set; }
        public string UniqID { get; set; }
        public int ITEMID { get; set; }
        public string ITEMNAME { get; set; }
        public string ITEMINDEXNAME { get; set; }
        public string ItemUniqName { get; set; }
        public string ITEMUniqID { get; set; }
        public string EntityID { get; set; }
        public string EntityName { get; set; }
        public string EntityIndexName { get; set; }
        public string DependentAttID { get; set; }
        public string DependentAttName { get; set; }
        public int ATTRIBUTIONID { get; set; }
        public string ATTRIBUTEID { get; set; }
        public string ATTRIBUTIONTYPE { get; set; }
        public string SQL { get; set; }
        public string PATH { get; set; }

        public string InvertPATHIndexs { get; set; }

        public string NAME { get; set; }

        public string UNIQNAME { get; set; }

        public string Category { get; set; }

        public string Alias { get; set; }

        public string DISPLAYNAME { get; set; }

        public string AliasUniqName { get; set; }

        public string SORCETABLE { get; set; }

        public string EMSORCETABLE { get; set; }

        public bool IsShow { get; set; }
        public bool IsMixedModeLookup { get; set; }
        public string OutName { get; set; }

        public SPFilter Filter { get; set; }

        public int ReadOnlyMask { get; set; }

        public bool IsValidExpression { get; set; }

        /// <summary>
        /// Null or empty codes give NONE. Otherwise the trimmed code is matched first in full and
        /// then by its first letter, so "Str" gives String and "Hx" gives DateTime, while unknown
        /// letters fall back to NONE.
        /// </summary>
        public AttributeType AttributeType
        {
            get
            {
                if (string.IsNullOrEmpty(ATTRIBUTIONTYPE))
                {
                    return AttributeType.NONE;
                }
                // The whole-code check runs first because "Exp" also starts with "E", which the
                // letter switch maps to SelectList; "Exp " trims to Expression, but "Expr" ends up
                // as SelectList.
                switch (ATTRIBUTIONTYPE.Trim())
                {
                    case "Exp":
                        return AttributeType.Expression;
                }
                switch (ATTRIBUTIONTYPE.Trim().Substring(0, 1))
                {
                    case "S":
                        return AttributeType.String;

                    case "L":
                        return AttributeType.LookUp;

                    case "E":
                    case "C":
                        return AttributeType.SelectList;

                    case "I":
                        return AttributeType.Long;

                    case "D":
                        return AttributeType.Decimal;

                    case "T":
                        return AttributeType.Date;

                    case "H":
                        return AttributeType.DateTime;
                }
                return AttributeType.NONE;
            }
        }
        public long AttributeLength { get; set; }
        public bool IsReadOnly
        {
            get
            {
                return (bool)GetValue(IsReadOnlyProperty);
            }
            set
            {
                SetValue(IsReadOnlyProperty, value);
            }
        }
        public SPSortOrder SortOrder
        {
            get { return (SPSortOrder)GetValue(SortOrderProperty); }
            set { SetValue(SortOrderProperty, value); }
        }

        /// <summary>
        /// Runs only for SortOrder changes. SetCurrentValue changes the three sort details without
        /// replacing any binding on them, so the sort index and substring range are blanked
        /// whenever the order goes back to None.
        /// </summary>
        private static void OnPropertyChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((SPSortOrder)e.NewValue == SPSortOrder.None)
            {
                d.SetCurrentValue(SortIndexProperty, string.Empty);
                d.SetCurrentValue(SortSubLenProperty, string.Empty);
                d.SetCurrentValue(SortSubStartProperty, string.Empty);
            }
        }

        public string SortIndex
        {
            get { return (string)GetValue(SortIndexProperty); }
            set { SetValue(SortIndexProperty, value); }
        }

        public string SortSubStart
        {
            get { return (string)GetValue(SortSubStartProperty); }
            set { SetValue(SortSubStartProperty, value); }
        }

        public string SortSubLength
        {
            get { return (string)GetValue(SortSubLenProperty); }
            set { SetValue(SortSubLenProperty, value); }
        }

        public string LUTEntityNumber { get; set; }
        public string LUTEntityName { get; set; }
        public string LUTPrimarykey { get; set; }
        public string LUTPrimarykeyNumber { get; set; }
        public string LUTAttributeName { get; set; }
        public string LUTAttributeUniqName { get; set; }
        public string LUTAttributeNumber { get; set; }
        public string LUTAppSchema { get; set; }
        public string LUTDisplayUsage { get; set; }
        public string LUTFilterField { get; set; }
        public string LUTFilterValue { get; set; }
        public string LUTFilterOperator { get; set; }
        public SPRelation LUTRelation { get; set; }

        /// <summary>
        /// Recomputed on every read from the current ATTRIBUTIONTYPE, SQL and Filter; nothing is
        /// cached.
        /// </summary>
        public string FilterExpression
        {
            get
            {
                var dataType = GetAttrDataTypeForFilter();
                return Filter.MakeFilterSql(SQL, dataType);
            }
        }

        /// <summary>
        /// Unlike AttributeType, this reads the first character without trimming and needs a
        /// non-empty ATTRIBUTIONTYPE, since Substring(0, 1) throws on null or an empty string.
        /// Codes starting with S, E, L or C fall through to Text.
        /// </summary>
        private FilterAttributeType GetAttrDataTypeForFilter()
        {
            if (IsAttributionTypeNumber())
            {
                return FilterAttributeType.Number;
            }

            // The letters are read as AttributeType reads them: "T" a date, "H" a date-time, "D"
            // a decimal.
            switch (ATTRIBUTIONTYPE.Substring(0, 1))
            {
                case "T":
                    return FilterAttributeType.Date;

                case "H":
                    return FilterAttributeType.Timestamp;

                case "D":
                    return FilterAttributeType.Decimal;
            }

            return FilterAttributeType.Text;
        }

        /// <summary>
        /// Works as a deny list: the seven listed letters are not numbers, and every other first
        /// letter, such as "I" or an unlisted "X", counts as a number, so it is filtered as Number.
        /// </summary>
        private bool IsAttributionTypeNumber()
        {
            switch (ATTRIBUTIONTYPE.Substring(0, 1))
            {
                case "S":
                case "E":
                case "L":
                case "C":
                case "T":
                case "H":
                case "D":
                    return false;
                default:
                    return true;
            }
        }

        public int Sequence
        {
            get { return (int)GetValue(SequenceProperty); }
            set { SetValue(SequenceProperty, value); }
        }

        public string ExpressionTxt
        {
            get { return (string)GetValue(ExpressionTxtProperty); }
            set { SetValue(ExpressionTxtProperty, value); }
        }

        #endregion Properties

        #region Dependency Properties

        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(SPAttribut), new PropertyMetadata(false));

        /// <summary>
        /// Only this property has a change callback, OnPropertyChange; its default is None, so a
        /// fresh attribute starts unsorted.
        /// </summary>
        public static readonly DependencyProperty SortOrderProperty =
            DependencyProperty.Register("SortOrder", typeof(SPSortOrder), typeof(SPAttribut), new PropertyMetadata(SPSortOrder.None, OnPropertyChange));

        public static readonly DependencyProperty SortIndexProperty =
            DependencyProperty.Register("SortIndex", typeof(string), typeof(SPAttribut), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty SortSubStartProperty =
            DependencyProperty.Register("SortSubStart", typeof(string), typeof(SPAttribut), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty SortSubLenProperty =
            DependencyProperty.Register("SortSubLength", typeof(string), typeof(SPAttribut), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty SequenceProperty =
            DependencyProperty.Register("Sequence", typeof(int), typeof(SPAttribut), new PropertyMetadata(0));

        /// <summary>
        /// Registered without metadata, so ExpressionTxt defaults to null rather than an empty
        /// string.
        /// </summary>
        public static readonly DependencyProperty ExpressionTxtProperty =
    DependencyProperty.Register("ExpressionTxt", typeof(string), typeof(SPAttribut));

        #endregion Dependency Properties

        /// <summary>
        /// Created once in the constructor; callers add or remove items but cannot swap the
        /// collection.
        /// </summary>
        public ObservableCollection<EnumItem> EnumItems { get; private set; }

        /// <summary>
        /// Builds a new dictionary on each read, with labels localized at that moment by
        /// Translator, so cache it if reading it often.
        /// </summary>
        public Dictionary<SPSortOrder, string> EnumSPSortOrderValues
        {
            get
            {
                return new Dictionary<SPSortOrder, string>
                {
                    { SPSortOrder.None, Translator.Instance.Localize("None 1516", 1516) },
                    { SPSortOrder.Ascending, Translator.Instance.Localize("Sort A to Z 1517", 1517) },
                    { SPSortOrder.Descending, Translator.Instance.Localize("Sort Z to A 1518", 1518) }
                };
            }
        }

        /// <summary>
        /// Fields not assigned below keep their defaults in the copy, among them UniqID, EntityID,
        /// SQL, IsReadOnly, ExpressionTxt and the LUT fields other than name, entity and key.
        /// LUTRelation and the enum items are the same objects as the original's.
        /// </summary>
        public SPAttribut Clone()
        {
            SPAttribut oSPAttribut = new SPAttribut();
            oSPAttribut.ID = ID;
            oSPAttribut.ITEMID = ITEMID;
            oSPAttribut.ITEMNAME = ITEMNAME;
            oSPAttribut.ITEMUniqID = ITEMUniqID;
            oSPAttribut.ATTRIBUTIONID = ATTRIBUTIONID;
            oSPAttribut.ATTRIBUTIONTYPE = ATTRIBUTIONTYPE;
            oSPAttribut.ItemUniqName = ItemUniqName;
            oSPAttribut.PATH = PATH;
            oSPAttribut.InvertPATHIndexs = InvertPATHIndexs;
            oSPAttribut.NAME = NAME;
            oSPAttribut.Alias = Alias;
            oSPAttribut.UNIQNAME = UNIQNAME;
            oSPAttribut.DISPLAYNAME = DISPLAYNAME;
            oSPAttribut.LUTAttributeName = LUTAttributeName;
            oSPAttribut.LUTEntityNumber = LUTEntityNumber;
            oSPAttribut.LUTEntityName = LUTEntityName;
            oSPAttribut.LUTPrimarykey = LUTPrimarykey;
            oSPAttribut.IsShow = IsShow;
            oSPAttribut.SORCETABLE = SORCETABLE;
            oSPAttribut.OutName = OutName;
            oSPAttribut.ATTRIBUTEID = ATTRIBUTEID;
            oSPAttribut.Category = Category;
            // The copy starts with an empty filter; the original's field and distinct filters are
            // not carried over.
            oSPAttribut.Filter = new SPFilter();
            oSPAttribut.Sequence = Sequence;
            // SortOrder is set before the sort details, so even if its callback clears them the
            // copied values written after it remain.
            oSPAttribut.SortOrder = SortOrder;
            oSPAttribut.SortSubStart = SortSubStart;
            oSPAttribut.SortIndex = SortIndex;
            oSPAttribut.SortSubLength = SortSubLength;
            oSPAttribut.ReadOnlyMask = ReadOnlyMask;
            oSPAttribut.LUTRelation = LUTRelation;

            //add Enumerators
            foreach (var enumItem in this.EnumItems)
            {
                // The items themselves are not cloned; both collections hold the same EnumItem
                // instances.
                oSPAttribut.EnumItems.Add(enumItem);
            }
            return oSPAttribut;
        }

        /// <summary>
        /// Reading the text also writes: a null OutName is set to DISPLAYNAME for good, and if both
        /// are null Trim throws.
        /// </summary>
        public override string ToString()
        {
            if (OutName == null)
            {
                OutName = DISPLAYNAME;
            }
            return OutName.Trim();
        }
    }
}
