/*
 * Models sample point organisation as two parallel trees. Type objects derived from ItemTypeBase
 * describe what may exist, and item objects derived from BaseItem are the instances built from
 * them. Each type's Create makes its matching item, and each container item's Create makes one new
 * child from its first child type, so ChildTypes must be filled before children are made.
 * SamplePointOrganisation starts the process by creating a root item from RootItemType. Created
 * children are returned but not attached. Property values live in dictionaries keyed by Property
 * objects, where null means not yet set.
 */
using System.Collections.Generic;
namespace OBLAVIK.Instruments.Communications.SamplePoints{
	


    public abstract class BaseItem
    {
        public BaseItem(ItemTypeBase itemType)
        {
            ItemType = itemType;
        }
        public ItemTypeBase ItemType { get; set; }

        public int Id { get; set; }
        /// <summary>
        /// Starts empty; none of the Create methods here add to it, so callers attach children
        /// themselves.
        /// </summary>
        public List<BaseItem> Children { get; set; } = new List<BaseItem>();

        public abstract BaseItem Create();
    }

    public class GroupItem : BaseItem
    {
        public CollectionPropertyValues Values { get; set; }
        /// <summary>
        /// Adds one null value per property type, so every key exists before any value is assigned.
        /// </summary>
        public GroupItem(ItemTypeBase type) : base(type)
        {
            Values = new CollectionPropertyValues();
            foreach (var key in ItemType.PropertyTypes)
            {
                Values[key] = null;
            }
        }

        public override BaseItem Create()
        {
        
            // Hands the work to the first child type, so the result may be any kind of item; a
            // type with no child types throws here.
            var child = ItemType.ChildTypes[0];
            var item = child.Create();
            return item;
        }
    }

    public class GroupItemList : BaseItem
    {
        public GroupItemList(ItemTypeBase type) : base(type)
        {
        }

        public override BaseItem Create()
        {
            // Builds a GroupItem from the first child type directly, without calling that type's
            // own Create.
            var listItem = new GroupItem(ItemType.ChildTypes[0]);
            return listItem;
        }
    }

    public class GroupItemListType : ItemTypeBase
    {
        public GroupItemListType(int max) : base(max)
        {
            ChildTypes = new List<ItemTypeBase>();
        }

        public override BaseItem Create()
        {
            return new GroupItemList(this);
        }
    }

    public class GroupItemType : ItemTypeBase
    {
        public GroupItemType(int maxCount) : base(maxCount)
        {
            ChildTypes = new List<ItemTypeBase>();
        }

        public override BaseItem Create()
        {
            return new GroupItem(this);
        }
    }

    public abstract class ItemTypeBase
    {
        public ItemTypeBase(int maxItems)
        {
            MaximumItemCount = maxItems;
            PropertyTypes = new List<Property>();
        }

        public abstract BaseItem Create();

        public string Name { get; set; }
        public int MaximumItemCount { get; internal set; }
        public List<Property> PropertyTypes { get; internal set; }

        /// <summary>
        /// Set by the constructors of the list and group types; SamplePointItemType leaves it null.
        /// </summary>
        public List<ItemTypeBase> ChildTypes { get; set; }
    }

    public class Property
    {
        public Property()
        {
            Divisor = 0;
        }

        /// <summary>
        /// Quantity is 1 when the argument is left out.
        /// </summary>
        public Property(string name, int quantity = 1)
        {
            Name = name;
            Quantity = quantity;
        }

        public string Name { get; set; }
        public int Quantity { get; set; }
        public int NativeLength { get; set; }
        public CommunicationDataTypes DataType { get; set; }
        public bool IsPrimaryKey { get; set; }
        public int Divisor { get; internal set; }
        public string UoMName { get; set; }

        public bool IsNullable { get; internal set; }

        /// <summary>
        /// e.g. Name Depth with NativeLength 4 gives Depth:4, followed by the DataType value.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}:{1},{2}", Name, NativeLength, DataType);
        }
    }

    public class PropertyList : List<Property>
    {
        /// <summary>
        /// Hides List.Find; returns the first property with exactly that name, or null.
        /// </summary>
        public new Property Find(string label)
        {
            return base.Find(p => p.Name == label);
        }

        public Property PrimaryKey
        {
            get
            {
                // The first property marked IsPrimaryKey, or null when none is marked.
                return base.Find(p => p.IsPrimaryKey);
            }
        }
    }

    /// <summary>
    /// Property doesn't override equality, so these dictionaries match keys by object reference,
    /// and lookups need the same Property instance used as the key.
    /// </summary>
    public class SamplePointPropertyValues : Dictionary<Property, object> { }

    public class CollectionPropertyValues : Dictionary<Property, object> { }

    public class SamplePoint : BaseItem
    {
        public SamplePointPropertyValues Values { get; set; }
        public GroupItem ParentGroup { get; set; }
        public Property PrimaryKey
        {
            // Scans the keys in dictionary order and returns the first one marked as primary key,
            // or null.
            get
            {
                foreach (var item in Values)
                {
                    if (item.Key.IsPrimaryKey)
                    {
                        return item.Key;
                    }
                }
                return null;
            }
        }

        public SamplePoint(ItemTypeBase type) : base(type)
        {
            Values = new SamplePointPropertyValues();
        }

        public override BaseItem Create()
        {
            // Sample points are leaves and cannot create children.
            throw new System.NotSupportedException();
        }
    }

    public class SamplePointDataSet
    {
        public BaseItem Root { get; set; }
        public bool IsUserDefinable { get; set; }
    }

    public class SamplePointItemType : ItemTypeBase
    {
        /// <summary>
        /// Allows at most one item.
        /// </summary>
        public SamplePointItemType() : base(1)
        {
        }

        public override BaseItem Create()
        {
            return new SamplePoint(this);
        }
    }

    public class SamplePointList : BaseItem
    {
        public List<SamplePoint> Items { get; set; }

        public SamplePointList(ItemTypeBase type) : base(type)
        {
            Items = new List<SamplePoint>();
        }

        public override BaseItem Create()
        {
            // The first child type must create a SamplePoint; otherwise the as cast gives null and
            // the loop throws. Each of its property types is then added to Values as null.
            var listItem = ItemType.ChildTypes[0].Create() as SamplePoint;
            foreach (var key in listItem.ItemType.PropertyTypes)
            {
                listItem.Values[key] = null;
            }
          
            return listItem;
        }

    }

    public class SamplePointListItemType : ItemTypeBase
    {
        public SamplePointListItemType(int maxCount) : base(maxCount)
        {
            ChildTypes = new List<ItemTypeBase>();
        }

        public override BaseItem Create()
        {
            return new SamplePointList(this);
        }
    }

    public class SamplePointOrganisation
    {
        public int NumberOfLevels { get; set; }

        public ItemTypeBase RootItemType { get; set; }

        public SamplePointDataSet CreateDataSet()
        {
            // RootItemType must be set first; the new data set stays not user definable until a
            // caller sets that flag.
            return new SamplePointDataSet() { Root = RootItemType.Create() };
        }
    }
}
