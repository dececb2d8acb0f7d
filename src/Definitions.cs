/*
 * Defines the serializable records kept in DB.Data and the sale documents built from them. Records
 * share an id, an active flag and timestamps from DBRecord. Links to other records are stored as
 * id strings, while the object references beside them are NonSerialized and are filled in by
 * CloudDB.FixLinks or by the Clone helpers, since a JSON round trip drops them. Item derives base
 * and final prices from a VAT-inclusive price and a fractional discount, and Sale sums its
 * SaleInfo lines. Several helpers look records up through the static DB.current, so it has to be
 * set first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;


namespace Ivy {

    [Serializable]
    public class DBRecord
    {
        public string id = "";
        public bool active = true;
        public long addTime;
        public long modTime;
        public long disTime;

        /// <summary>
        /// Call before sending a record. modTime always gets the current timestamp, a record with
        /// no id gets a new GUID and addTime, and an inactive record gets disTime, which is
        /// refreshed on each call.
        /// </summary>
        public void Init()
        {
            long t = TimeHelper.GetTimestamp(DateTime.Now);
            modTime = t;
            if (String.IsNullOrEmpty(id))
            {
                id = GUID.Get();
                addTime = t;
            }
            if (!active) disTime = t;
        }

        public string ToJson()
        {
            return JsonUtility.ToJson(this);
        }

        public static T FromJson<T>(string json) 
        {
            return JsonUtility.FromJson<T>(json);
        }
        /// <summary>
        /// Deep copy through a JSON round trip; NonSerialized link fields come back null and have
        /// to be linked again.
        /// </summary>
        public static T Clone<T>(DBRecord record)
        {
            return FromJson<T>(record.ToJson());
        }

        /// <summary>
        /// Position of this record in its list in DB.current, counted from 1, so an id that is not
        /// found gives -1 + 1 = 0. Reflection picks the GetRecordIndex overload that takes a
        /// DBRecord and makes it generic on the record's runtime type.
        /// </summary>
        public int Index
        {
            get
            {
                MethodInfo method = typeof(DB).GetMethod("GetRecordIndex", new Type[] { typeof(DBRecord) }).MakeGenericMethod(GetType());
                return (int)method.Invoke(DB.current, new object[] { this }) + 1;
            }
        }
    }

    [Serializable]
	public class Category : DBRecord
	{
		public string name = "";
		public string vat = "";
        public string unit = "";
        public string img = "";

        [NonSerialized]
        public VatGroup vatGroup;
        [NonSerialized]
        public Unit measureUnit;

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        /// <summary>
        /// Hash over the VAT id, the unit id and at most the first 20 characters of the name, so
        /// names that differ only after the 20th character hash alike.
        /// </summary>
        public string GetHash()
        {
            return Security.GetMD5(vat + unit + (name.Length > 20 ? name.Substring(0, 20) : name));
        }

    }

    [Serializable]
    public class Client : DBRecord
    {
        public string name = "";
        public string address = "";
        public string eik = "";
        public string vatNo = "";
		public double disc;
		public string person = "";

		public string VatNumber {
			get {
				return eik;
			}
			set {
				eik = value;
			}
		}
		public string Name {
			get {
				return name;
			}
			set {
				name = value;
			}
		}
		public string Address {
			get {
				return address;
			}
			set {
				address = value;
			}
		}
		public double Discount {
			get {
				return disc;
			}
			set {
				disc = value;
			}
		}

		public string AccountablePerson {
			get {
				return person;
			}
			set {
				person = value;
			}
		}

		/// <summary>
		/// Linear search of DB.current's clients by eik; returns the list index or -1.
		/// </summary>
		public static int GetIndex(string eik)
		{
			for (int i = 0; i < DB.current.data.clients.Count; i++) {
				if (DB.current.data.clients[i].eik.Equals(eik)) return i;
			}
			return -1;
		}
	}
    [Serializable]
    public class Item : DBRecord
    {
		public string name = "";
        public string cat = "";
        public string img = "";
        public string unit = "";
        public bool on = true;
        public string barcode = "";

        public int pid;
        public double price;
        public double disc;

        [NonSerialized]
        public Category category;
        [NonSerialized]
        public VatGroup vatGroup;
        [NonSerialized]
        public Unit measureUnit;

        public string Category
        {
            get
            {
                if (category == null)
                    return "";

                return category.name;
            }
            // Setting a name links the first category with exactly that name. An unknown name
            // creates a new active category and appends it straight to the category list, with no
            // version increase and no save. An empty name clears the link.
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    category = null;
                    cat = "";
                    return;
                }
                foreach (Category i in DB.current.data.categories)
                {
                    if (i.name.Equals(value))
                    {
                        category = i;
                        cat = i.id;
                        return;
                    }
                }
                Category newCat = new Category();
                newCat.Init();
                newCat.name = value;
                newCat.active = true;
                DB.current.data.categories.Add(newCat);
                category = newCat;
                cat = newCat.id;
            }
        }

        /// <summary>
        /// Turns the group's percentage into a multiplier rounded to two places, so 20 becomes 1.2;
        /// with no VAT group the multiplier is 1, and base and VAT prices are equal.
        /// </summary>
        private double GetVat() {
            double vat = 1;
            if (vatGroup != null)
            {
                vat = Math.Round(1 + (vatGroup.vat * 0.01), 2);
            }

            return vat;
        }

        /// <summary>
        /// price is stored with VAT included, and the base price divides the VAT out. Example: a
        /// price of 12 with a 20% group gives 12 / 1.2 = 10, and setting 10 stores 12. Negative
        /// input becomes 0.
        /// </summary>
        public double BasePrice
        { 
            get
            {
                return Math.Round(price / GetVat(), 2);
            }

            set
            {
                if (value < 0) value = 0;
                price = Math.Round(value * GetVat(), 2);
            }
        }

        public double PriceWithVat
        {
            get
            {
                return Math.Round(price, 2);
            }

            set
            {
                if (value < 0) value = 0;
                price = Math.Round(value, 2);
            }
        }

        public double FinalPrice
        {
            get
            {
                return Math.Round(PriceWithVat - DiscountAmount, 2);
            }
        }

        /// <summary>
        /// disc is a fraction of the VAT price, for example 0.1 for ten percent, kept to four
        /// decimal places.
        /// </summary>
        public double Discount
        {
            get
            {
                return Math.Round(disc, 4);
            }

            set
            {
                disc = Math.Round(value, 4);
            }
        }
        /// <summary>
        /// Example: a price of 12 with disc 0.1 gives an amount of 1.2 and a FinalPrice of 10.8;
        /// setting an amount of 3 on a price of 12 stores disc 0.25.
        /// </summary>
        public double DiscountAmount
        {
            get
            {
                return Discount * PriceWithVat;
            }

            set
            {
                Discount = value / PriceWithVat;
            }
        }
        public double DiscountPercent
        {
            get
            {
                return Discount * 100;
            }

            set
            {
                Discount = value / 100;
            }
        }

        /// <summary>
        /// Relinks the copy from DB.current instead of reusing the original's references. The
        /// measure unit follows the same per-region rule as FixLinks; where the category or unit
        /// gives no link, the first VAT group or unit is taken.
        /// </summary>
        public Item Clone<T>()
        {
            Item clone = Item.Clone<Item>(this);
            if (!String.IsNullOrEmpty(clone.cat)) clone.category = DB.current.GetRecord<Category>(clone.cat);
            else clone.category = null;
            // Takes the category's vatGroup as already linked, so the category must have gone
            // through FixLinks.
            if(clone.category != null && !String.IsNullOrEmpty(clone.category.vat)) {
                clone.vatGroup = clone.category.vatGroup;
            }
            else
            {
                List<VatGroup> vats = DB.current.GetRecords<VatGroup>();
                if(vats.Count > 0) clone.vatGroup = vats[0];
                else clone.vatGroup = null;
            }

            if (Cloud.region.Equals("ro"))
            {
                if (clone.category != null && !String.IsNullOrEmpty(clone.category.unit))
                {
                    clone.measureUnit = clone.category.measureUnit;
                }
                else
                {
                    List<Unit> units = DB.current.GetRecords<Unit>();
                    if (units.Count > 0) clone.measureUnit = units[0];
                    else clone.measureUnit = null;
                }
            }
            else 
            {
                if (!String.IsNullOrEmpty(clone.unit))
                {
                    clone.measureUnit = DB.current.GetRecord<Unit>(clone.unit);
                }
                else
                {
                    List<Unit> units = DB.current.GetRecords<Unit>();
                    if (units.Count > 0) clone.measureUnit = units[0];
                    else clone.measureUnit = null;
                }
            }
            return clone;
        }

        /// <summary>
        /// FinalPrice is written with six decimals, so 10.8 becomes 10.800000, and the name is cut
        /// to 20 characters; a change in price, discount, category, unit or those 20 characters
        /// changes the hash.
        /// </summary>
        public string GetHash()
        {
            return Security.GetMD5(String.Format("{0}{1:0.000000}{2}{3}", cat,FinalPrice, name.Length > 20 ? name.Substring(0, 20) : name,unit));
        }

    }

    [Serializable]
    public class Operator : DBRecord
    {
        public int pin;
        public int pid;
        public int pass;
        public string name = "";
        public Role role;

        public enum Role {  Manager, Seller, Accountant }
    }

    [Serializable]
    public class OperatorLog
    {
        public string deviceId = "";
        public List<OperatorLogInfo> items = new List<OperatorLogInfo>();
    }

    [Serializable]
    public class OperatorLogInfo
    {
        public long time;
        public enum Action { Login, Logout, ReverseSale, CancelSale, ChangeOp, ChangeRecord }
        public Action act;
        public Operator.Role role;
        public string id = "";
        public string name = "";
        public string data = "";
        public bool sync;
    }

    [Serializable]
	public class Sale
	{
		//Sale status
		public enum Status { Finished, Canceled, Reversed }
		//Reverse details reason
		public class ReverseDetails
		{
			public int reason;
			public Sale sale;
		}
		public string id = "";
		public string dId = "";
		public string fM = "";
		public string docNo = "";
		public long time;
		public string op = "";
		public string opName = "";
		public string invNo = "";
		public string eik = "";
		public double total;
		public double[] pay = new double[5];
		public double vat;
		public double disc;
		public bool fin = true;
	    public int opPid;
        public List<SaleInfo> data = new List<SaleInfo>();
		public bool sync;
		public ReverseDetails rDetails;

        [NonSerialized]
        public Sale.Status st;
        [NonSerialized]
        public Client client;

		/// <summary>
		/// Reading the total also rewrites the stored total and disc fields from the lines, and
		/// each line's Price needs its soldItem linked. Example: lines of 2 × 5 and 1 × 3.5 give
		/// 13.5. disc is the sum of qty × per-unit discount and is not rounded.
		/// </summary>
		public double Total {
			get {
				//recompute total
				total = 0;
				disc = 0;
				foreach (SaleInfo item in data) {
					total += item.qty * item.Price;
					disc += item.qty * item.disc;
				}
				total = Math.Round(total, 2);
				return total;
			}
		}

		/// <summary>
		/// Same sums, but from each line's stored price field, so it works on loaded sales whose
		/// soldItem links are not set.
		/// </summary>
		public double TotalLog {
			get {
				//recompute total
				total = 0;
				disc = 0;
                foreach (SaleInfo item in data)
                {
                    total += item.qty * item.price;
                    disc += item.qty * item.disc;
                }
				total = Math.Round(total, 2);
				return total;
			}
		}

		/// <summary>
		/// originalDisc is NonSerialized, so the backup lives only in memory on this instance.
		/// </summary>
		public void BackupDiscount() {
			foreach (SaleInfo item in data) {
				item.originalDisc = item.disc;
			}
		}

		/// <summary>
		/// Restored values are rounded to two places.
		/// </summary>
		public void RestoreDiscount() {
			foreach (SaleInfo item in data) {
				item.disc = Math.Round(item.originalDisc, 2);
			}
		}

        public DateTime dateTime
        {
            get
            {
                return TimeHelper.GetDateTime(time);
            }

            set
            {
                time = TimeHelper.GetTimestamp(value);
            }
        }
    }

    [Serializable]
    public class SaleInfo
    {
        public string item = "";
        public string itemN = "";
        public int itemPid;
        public double bprice;
        public double price;
        public double vat;
        public double disc;
        public double qty;

        [NonSerialized]
        public Item soldItem;
        [NonSerialized]
        public double discPerc;
        [NonSerialized]
        public double originalDisc;

        /// <summary>
        /// Here disc is an amount taken off each unit, not a fraction as in Item: a VAT price of 12
        /// with disc 1.5 gives 10.5. The getter also stores the result in price, which TotalLog
        /// later reads.
        /// </summary>
        public double Price {
			get {
				price = Math.Round(soldItem.PriceWithVat - disc, 2);
				return price;
			}
		}

        /// <summary>
        /// The JSON round trip drops soldItem, so it is looked up again in DB.current by the stored
        /// item id.
        /// </summary>
        public SaleInfo Clone()
        {
            SaleInfo clone = JsonUtility.FromJson<SaleInfo>(JsonUtility.ToJson(this));
            clone.soldItem = DB.current.GetRecord<Item>(item);
            return clone;
        }
    }

    [Serializable]
    public class Subscriber : DBRecord
    {
        public string eik = "";
        public string name = "";
        public string email = "";
        public string city = "";
        public string addrs = "";
        public string tel = "";
        public string lead = "";
        public string start = "";
        public string imp = "";

        public string type = "FD";
        public string regCodes = "DE, NK, UK, NP, RE, RF, RR, RP, NP";
        public string num = "";
        public string disc = "false";
        public string comp = "false";
        public string sCloud = "false";
    }

    [Serializable]
    public class SubCode
    {
        public string eik = "";
        public string flag = "DE";
        public string code = "";
        public string name = "";
    }

    [Serializable]
    public class Unit: DBRecord
    {
        public byte pid;
        public string name = "";
        public bool inT = true;

        public byte UnitID {
            get
            {
                return pid;
            }
        }

        public string Name {
            get
            {
                return name;
            }
        }

        /// <summary>
        /// Hash over pid, at most 20 characters of the name, and inT written as "1" or "0".
        /// </summary>
        public string GetHash()
        {
            return Security.GetMD5(String.Format("{0}{1}{2}", pid, (name.Length > 20 ? name.Substring(0, 20) : name), (inT ? "1" : "0")));
        }
    }

    [Serializable]
    public class VatGroup: DBRecord
    {
        public string name;
        public double vat;

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        public double VatRate
        {
            get
            {
                return vat;
            }
            set
            {
            }
        }
    }

}
