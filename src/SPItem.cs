/*
 * Describes an item type and the attributes chosen from it. Clone makes an independent copy with a
 * new unique ID and re-parents each cloned attribute to that ID, so copies of one item can sit
 * side by side in a query without sharing attribute state.
 */
using System;
using System.Collections.ObjectModel;

namespace JALVAVEL.QueryEngine
{
    public class SPItem
    {
        public SPItem()
        {
            SPAttributs = new ObservableCollection<SPAttribut>();
        }

        #region IDs

        public string ItemID { get; set; }
        public string ItemUniqID { get; set; }
        public string EntityID { get; set; }

        #endregion IDs

        #region Names

        public string UniqName { get; set; }
        public int Sequence { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        #endregion Names

        #region Properties

        public string Image { get; set; }

        public bool ExcludeEmptyRows { get; set; }

        public bool OnlyItemsFromThisLevel { get; set; }

        #endregion Properties

        public String entity_iden_att { get; set; }

        public bool IsChecked { get; set; }

        public string display { get; set; }

        public ObservableCollection<SPAttribut> SPAttributs { get; private set; }

        /// <summary>
        /// Description must be set, as Trim throws on null.
        /// </summary>
        public override string ToString()
        {
            return Description.Trim();
        }

        /// <summary>
        /// UniqName, Sequence, ExcludeEmptyRows, OnlyItemsFromThisLevel and IsChecked are not
        /// copied and start at their defaults.
        /// </summary>
        public SPItem Clone()
        {
            SPItem oSPItem = new SPItem();
            oSPItem.EntityID = this.EntityID;
            // The "N" format gives 32 hex digits without hyphens, which distinguishes the copy
            // from the original sharing the same ItemID.
            oSPItem.ItemUniqID = Guid.NewGuid().ToString("N");
            oSPItem.ItemID = this.ItemID;
            oSPItem.Name = this.Name;
            oSPItem.Description = this.Description;
            oSPItem.Image = this.Image;
            oSPItem.entity_iden_att = this.entity_iden_att;
            oSPItem.display = this.display;
            oSPItem.SPAttributs = new ObservableCollection<SPAttribut>();
            if (this.SPAttributs != null)
            {
                foreach (SPAttribut att in SPAttributs)
                {
                    // Only the copied attribute points at the new item's unique ID.
                    SPAttribut oClone = att.Clone();
                    oClone.ITEMUniqID = oSPItem.ItemUniqID;
                    oSPItem.SPAttributs.Add(oClone);
                }
            }
            return oSPItem;
        }
    }
}
