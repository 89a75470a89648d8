/*
 * Holds one folder's metadata record: owner, assigned action plan, item count and nested
 * subfolders. Setting LastModified also stores the time elapsed since that moment, so the elapsed
 * value is a snapshot taken at assignment and does not update later.
 */
using System;
using System.Collections.Generic;

namespace LorlaRel.DataEntities
{
    /// <summary>
    /// Pf Metadata class
    /// </summary>
    public class Folder
    {
        private DateTime _lastModified;

        public int ID;
        public string Name;
        public string Key;
        public bool Indexed;
        /// <summary>
        /// Nullable, but the full constructor always supplies a value; with the parameterless
        /// constructor it starts null.
        /// </summary>
        public int? ItemCount;

        public string OwnerName;
        public string OwnerEmail;

        public ActionPlan ActionPlan;
        public string ActionPlanName;
        public string Note;

        public TimeSpan PassedSinceLastModification;

        public List<Folder> Subfolders;


        public DateTime LastModified           
        {
            get => this._lastModified;
            set
            {
                this._lastModified = value;

                // calculate time spend since LastModification
                if (this._lastModified > DateTime.MinValue)
                {
                    // DateTime.MinValue counts as no date, so the previously stored span is kept,
                    // zero by default.
                    PassedSinceLastModification = DateTime.Now.Subtract(this._lastModified);
                }
            }
        }

        public Folder()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Folder(int id, string name, string key, bool indexed, int itemcount,
            DateTime lastModified, string ownerName, string ownerEmail,
            ActionPlan actionPlan, string actionPlanName, string note)
        {
            this.ID = id;
            this.Name = name;
            this.Key = key;
            this.Indexed = indexed;
            this.ItemCount = itemcount;            
            // Assigned through the property so the elapsed span is computed too; Subfolders stays
            // null here.
            this.LastModified = lastModified;
            this.OwnerName = ownerName;
            this.OwnerEmail = ownerEmail;
            this.ActionPlan = actionPlan;
            this.ActionPlanName = actionPlanName;
            this.Note = note;
        }
    }   

}
