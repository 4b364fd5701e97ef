using System;
using System.Collections.Generic;

namespace ralveto.difference
{
    /// <summary>
    /// Sorts two string lists into changed, deleted and inserted entries. Items are matched by the
    /// comparer, for example on a key, and eqComparer decides whether matched items actually
    /// differ.
    /// </summary>
    public class Changes
    {
        public List<string> inserted;
        public List<string> deleted;

        /// <summary>
        /// сгруппировать изменения в стандартном порядке
        /// 1. модифицированные:
        ///     1.1. старые
        ///     1.2. новые
        /// 2. удаленные
        /// 3. новые
        /// </summary>
        /// <param name="resChangedOld">isRemoved==false, isChangeOld==true</param>
        /// <param name="resChangedNew">isRemoved==false, isChangeOld==false</param>
        /// <param name="resDeleted">isRemoved==true, isChangeOld==false</param>
        /// <param name="resInserted">isRemoved==false, isChangeOld==false</param>
        /// <returns>true, если всего групп != 0</returns>
        public bool GetLists(
            out List<string> resChangedOld, out List<string> resChangedNew,
            out List<string> resDeleted, out List<string> resInserted,
            IComparer<string> comparer = null, System.Collections.Generic.EqualityComparer<string> eqComparer = null)
        {
            // если нечего менять, то не менять
            resChangedOld = resChangedNew = null;
            resDeleted = resInserted = null;
            // When both lists are null, all four outputs stay null and false is returned. In every
            // other case, including two empty lists, the four lists are created and true is
            // returned.
            if (inserted == null && deleted == null)
                return false;

            if (comparer == null)
                comparer = Comparer<string>.Default;

            resChangedOld = new List<string>();
            resChangedNew = new List<string>();
            resDeleted = new List<string>();
            resInserted = new List<string>();

            // все, еще не обработанные итемы, из нового списка
            List<string> insertedCandidates = new List<string>();

            // если есть старый список
            if (deleted != null)
            {
                string itemNewFound;

                // для всех удаленных потенциально
                foreach (var itemOldDeleted in deleted)
                {
                    // A match takes the first new item the comparer reports as equal. Duplicate
                    // keys in inserted can therefore be matched to several old items.
                    if (inserted != null // есть новый список
                        && (itemNewFound = inserted.Find(
                        /* проверить, есть ли в новом */
                        (itemNew) => comparer.Compare(itemNew, itemOldDeleted) == 0))
                        != null)
                    {
                        insertedCandidates.Add(itemNewFound);
                        // Without eqComparer, every matched pair counts as changed. Pairs that
                        // eqComparer treats as equal are dropped from all four outputs.
                        if (eqComparer == null || eqComparer.Equals(itemNewFound, itemOldDeleted) == false)
                        {
                            resChangedNew.Add( itemNewFound );
                            resChangedOld.Add( itemOldDeleted );
                        }
                        continue;
                    }
                    
                    resDeleted.Add( itemOldDeleted );
                }

                if (inserted != null)
                {
                    string __itemNewFound;

                    foreach (var itemNewInserted in inserted)
                    {
                        // если итем не был найден среди менее-таки удаленных, значит оно вставлено
                        if ((__itemNewFound = insertedCandidates.Find(
                            /* проверить, есть ли в удаленных */
                            (itemOldDeleted) => comparer.Compare(itemNewInserted, itemOldDeleted) == 0))
                            == null)
                        {
                            resInserted.Add( itemNewInserted );
                        }
                    }
                }
            }
            else if (inserted != null)
            {
                // все считаем вставленным
                resInserted.AddRange(inserted);
            }
            
            return true;
        }

        public override string ToString()
        {
            string resDel = (deleted != null?"del:" + deleted.Count:string.Empty);
            
            if (inserted != null)
            {
                if (resDel.Length > 0)
                    resDel += ", ";
                resDel += "ins:" + inserted.Count;
            }

            return resDel;
        }
    }

}
