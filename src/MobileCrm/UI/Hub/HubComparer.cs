/*
 * Orders entities of mixed types, each type sorted by its own configured attribute, with an
 * optional descending flag. Values of the same kind are compared as strings (culture-aware,
 * case-insensitive), as IComparable, or by reference primary name. Equal values fall back to
 * comparing Ids in SQL Server's Guid order, so the ordering stays deterministic.
 */
namespace MobileCrm.UI.Hub
{
  using System;
  using System.Collections.Generic;
  using MobileCrm.Data;
  
  public class HubComparer<T> : IComparer<T> where T : MobileCrm.Data.DynamicEntity
  {
      private Dictionary<string, string> m_props;
      private int m_desc;

      public HubComparer(Dictionary<string, string> props, bool desc)
      {
          m_props = props;
          // Sign multiplier: 1 for ascending, -1 for descending; each non-zero result is
          // multiplied by it.
          m_desc = desc ? -1 : 1;
      }

      public virtual int Compare(T x, T y)
      {
          int n = this.CompareValues(x, y);
          if (n == 0)
          {
              n = MobileCrm.Data.FetchXml.FetchXmlToSql.SqlServerCompareGuid(x.Id, y.Id);
          }
          return n;
      }

      protected int CompareValues(T x, T y)
      {
          object xVal = TryGetValue(x);
          object yVal = TryGetValue(y);
          // The cast of yVal assumes both entities' sort values share a kind, which holds when
          // they come from the same attribute type.
          if (xVal != null && yVal != null)
          {
              int compare = 0;
              string sx = xVal as string;
              if (sx != null)
                  compare = string.Compare(sx, (string)yVal, StringComparison.CurrentCultureIgnoreCase);
              else
              {
                  IComparable icmp = xVal as IComparable;
                  if (icmp != null)
                      compare = icmp.CompareTo(yVal);
                  else
                  {
                      IReference ir = xVal as IReference;
                      if (ir != null)
                          compare = string.Compare(ir.PrimaryName, ((IReference)yVal).PrimaryName, StringComparison.CurrentCultureIgnoreCase);
                  }
              }
              if (compare != 0)
                  return compare * m_desc;
          }
          else if (xVal != null || yVal != null)
          {
            // A null sorts before a value when ascending. Example: x null, y set, ascending gives
            // -1, so x comes first; descending gives 1.
            if (yVal != null)
                return -m_desc;
            return m_desc;
          }

          return 0;
      }

      private object TryGetValue(DynamicEntity entity)
      {
          Object val = null;
          string prop;
          // Entity types with no entry in the map yield null and group with other null values.
          if(m_props.TryGetValue(entity.EntityName, out prop))
              entity.TryGetValue(prop, out val);
          return val;
      }
  }
}
