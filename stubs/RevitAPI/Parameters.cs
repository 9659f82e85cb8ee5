// Stand-in for Revit's API (RevitAPI.dll): Revit can't be had here. Shared parameters: the shared
// parameter file (its groups and definitions kept in memory, the file left untouched), definitions, and
// the document's binding map that makes a bound parameter show on the elements of its categories.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId
    {
        /// <summary>
        /// The type string is dropped, so two ids made from the same text are not equal here,
        /// unlike Revit's ForgeTypeId, which keeps it as TypeId and compares by it.
        /// </summary>
        public ForgeTypeId(string typeId) { }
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
        /// <summary>
        /// The dataType argument is ignored, so the definition this makes carries no data type,
        /// while Revit keeps one on each external definition.
        /// </summary>
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; }

        public string Name { get; }
        public Guid GUID { get; set; } = Guid.NewGuid();
        public string Description { get; set; } = "";
        public bool UserModifiable { get; set; } = true;
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, Guid guid)
        {
            Name = name;
            GUID = guid;
        }

        public override string Name { get; }
        public Guid GUID { get; }
    }

    /// <summary>
    /// The shared parameter file. Its groups and definitions are kept in memory for the run, by the file's
    /// path; the file itself is neither read nor written, so Revit's own file is left as it is.
    /// </summary>
    public class DefinitionFile
    {
        private static readonly Dictionary<string, DefinitionFile> Opened = new();

        private DefinitionFile() { }

        internal static DefinitionFile Open(string path) =>
            Opened.TryGetValue(path, out var file) ? file : Opened[path] = new DefinitionFile();

        public DefinitionGroups Groups { get; } = new();
    }

    public class DefinitionGroups
    {
        private readonly List<DefinitionGroup> _groups = new();

        internal DefinitionGroups() { }

        public DefinitionGroup this[string name] => _groups.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            var group = new DefinitionGroup(name);
            _groups.Add(group);
            return group;
        }
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; }

        public string Name { get; }
        public Definitions Definitions { get; } = new();
    }

    public class Definitions
    {
        private readonly List<ExternalDefinition> _definitions = new();

        internal Definitions() { }

        public Definition this[string name] => _definitions.FirstOrDefault(d => d.Name == name);

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            var def = new ExternalDefinition(options.Name, options.GUID);
            _definitions.Add(def);
            return def;
        }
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
            // The parameterGroup argument is ignored here, while Revit uses it to place the
            // parameter under that group in the element's properties.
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
