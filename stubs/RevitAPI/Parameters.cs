// Stand-in for Revit's API (RevitAPI.dll): Revit can't be had here. Shared parameters: the shared
// parameter file (a plain tab-separated file of the stand-in's own), definitions, and the document's
// binding map that makes a bound parameter show on the elements of its categories.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
    }

    public static class SpecTypeId
    {
        public static class String
        {
            public static ForgeTypeId Url { get; } = new("spec:string.url");
        }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId IdentityData { get; } = new("group:identityData");
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
        {
            Name = name;
            DataType = dataType;
        }

        public string Name { get; }
        public ForgeTypeId DataType { get; }
        public Guid GUID { get; set; } = Guid.NewGuid();
        public string Description { get; set; } = "";
        public bool UserModifiable { get; set; } = true;
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, Guid guid, string dataType, string description)
        {
            Name = name;
            GUID = guid;
            DataType = dataType;
            Description = description;
        }

        public override string Name { get; }
        public Guid GUID { get; }
        public string Description { get; }
        internal string DataType { get; }
    }

    /// <summary>
    /// The shared parameter file. Lines: "GROUP name" and "PARAM group guid name type description",
    /// tab-separated; written back whenever a group or a definition is created.
    /// </summary>
    public class DefinitionFile
    {
        internal DefinitionFile(string path)
        {
            Filename = path;
            Groups = new DefinitionGroups(this);
            foreach (var f in File.ReadAllLines(path).Select(l => l.Split('\t')))
            {
                if (f[0] == "GROUP") Groups.Add(f[1]);
                else if (f[0] == "PARAM")
                    Groups[f[1]].Definitions.Add(new ExternalDefinition(f[3], Guid.Parse(f[2]), f[4], f[5]));
            }
        }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        internal void Save() =>
            File.WriteAllLines(Filename, Groups.Select(g => "GROUP\t" + g.Name).Concat(
                Groups.SelectMany(g => g.Definitions.Select(d => string.Join("\t", "PARAM", g.Name, d.GUID, d.Name, d.DataType, d.Description)))));
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _file;
        private readonly List<DefinitionGroup> _groups = new();

        internal DefinitionGroups(DefinitionFile file) { _file = file; }

        public DefinitionGroup this[string name] => _groups.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            var group = Add(name);
            _file.Save();
            return group;
        }

        internal DefinitionGroup Add(string name)
        {
            var group = new DefinitionGroup(name, new Definitions(_file));
            _groups.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name, Definitions definitions)
        {
            Name = name;
            Definitions = definitions;
        }

        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable<ExternalDefinition>
    {
        private readonly DefinitionFile _file;
        private readonly List<ExternalDefinition> _definitions = new();

        internal Definitions(DefinitionFile file) { _file = file; }

        public Definition this[string name] => _definitions.FirstOrDefault(d => d.Name == name);

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            var def = new ExternalDefinition(options.Name, options.GUID, options.DataType.TypeId, options.Description);
            Add(def);
            _file.Save();
            return def;
        }

        internal void Add(ExternalDefinition definition) => _definitions.Add(definition);

        public IEnumerator<ExternalDefinition> GetEnumerator() => _definitions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _categories = new();

        public bool Insert(Category category)
        {
            if (_categories.Contains(category)) return false;
            _categories.Add(category);
            return true;
        }

        public bool Contains(Category category) => _categories.Contains(category);

        public IEnumerator<Category> GetEnumerator() => _categories.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Binding { }

    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public class BindingMap
    {
        private readonly Document _doc;
        private readonly List<(Definition Key, Binding Item)> _map = new();

        internal BindingMap(Document document) { _doc = document; }

        /// <summary>Binds the definition; false when it is bound already.</summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId parameterGroup)
        {
            if (IndexOf(key) >= 0) return false;
            _doc.Modify(null, () => _map.RemoveAt(_map.Count - 1));
            _map.Add((key, item));
            if (key is ExternalDefinition ed && SharedParameterElement.Lookup(_doc, ed.GUID) == null)
                _doc.Add(new SharedParameterElement(_doc, ed));
            return true;
        }

        /// <summary>Replaces the binding of a bound definition.</summary>
        public bool ReInsert(Definition key, Binding item, ForgeTypeId parameterGroup)
        {
            int i = IndexOf(key);
            if (i < 0) return Insert(key, item, parameterGroup);
            var old = _map[i];
            _doc.Modify(null, () => _map[i] = old);
            _map[i] = (old.Key, item);
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new(_map.ToList());

        // The shared definition that matches and is bound to the category, or null.
        internal ExternalDefinition BoundTo(Category category, Func<ExternalDefinition, bool> match) =>
            _map.Where(m => m.Item is ElementBinding b && category != null && b.Categories.Contains(category))
                .Select(m => m.Key).OfType<ExternalDefinition>().FirstOrDefault(match);

        private int IndexOf(Definition key) =>
            _map.FindIndex(m => m.Key == key || (m.Key is ExternalDefinition a && key is ExternalDefinition b && a.GUID == b.GUID));
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<(Definition Key, Binding Item)> _entries;
        private int _at = -1;

        internal DefinitionBindingMapIterator(List<(Definition Key, Binding Item)> entries) { _entries = entries; }

        public bool MoveNext() => ++_at < _entries.Count;
        public Definition Key => _entries[_at].Key;
        public object Current => _entries[_at].Item;
    }
}
