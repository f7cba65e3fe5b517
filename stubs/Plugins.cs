// A plain stand-in for SMath Studio's API, not the real one: the interfaces that the host calls on
// a plug-in, with the function list, menus and stored properties that they pass.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;
using SMath.Controls;

namespace SMath.Manager
{
    public enum ArgumentSections { Unknown, Number, Matrix }

    public enum FunctionSections { Real }

    public class ArgumentInfo
    {
        public ArgumentInfo(ArgumentSections section, bool function = false)
        {
        }
    }

    /// <summary>A function of the function list, with its description in the user's language.</summary>
    public class TermInfo
    {
        // The type, section and flag place the function in the host's insert dialog, which the
        // stand-in has not.
        public TermInfo(string text, TermType type, string description, FunctionSections section, bool flag,
            ArgumentInfo[] arguments)
        {
            Text = text;
            Description = description;
            Arguments = arguments;
        }

        public string Text { get; }
        public string Description { get; }
        public ArgumentInfo[] Arguments { get; }
    }

    /// <summary>A plug-in of worksheet functions.</summary>
    public interface IPluginFunctions
    {
        /// <param name="lang">The user's language: ENG, RUS, UKR, BEL, ...</param>
        TermInfo[] GetTermInfo(string lang);

        /// <summary>Evaluates a call of one of the plug-in's functions; false when it is none of them.</summary>
        bool TryEvaluateExpression(Entry value, Store context, ref Entry result);
    }

    /// <summary>A plug-in of a region of its own, stored under its tag.</summary>
    public interface IPluginCustomRegion : IDisposable
    {
        string TagName { get; }
        RegionBase CreateNew(SessionProfile sessionProfile);
        MenuButton[] GetContextMenuItems(MenuContext context);
        MenuButton[] GetMenuItems(SessionProfile sessionProfile);
        void Initialize();
    }

    public class SessionProfile
    {
    }

    public class DragAndDropFileType
    {
    }

    public class FileParsingContext
    {
    }

    public enum MenuButtonBehavior { PluginTemplate }

    public class MenuButton
    {
        public MenuButton(string text)
        {
            Text = text;
        }

        public string Text { get; }
        public Action<MenuButtonArgs> Action { get; set; }
        public bool Checked { get; set; }
        public MenuButtonBehavior Behavior { get; set; }
    }

    public class MenuButtonArgs
    {
        public MenuButton MenuButton { get; set; }
        public RegionBase CurrentRegion { get; set; }
        public SessionProfile SessionProfile { get; set; }
    }

    public class MenuContext
    {
        public RegionBase[] CurrentRegions { get; set; }
    }

    /// <summary>The properties of a stored region: the attributes of its XML element.</summary>
    public class StorageProperties : IEnumerable<XAttribute>
    {
        private readonly XElement element;

        public StorageProperties(XElement element)
        {
            this.element = element;
        }

        public int GetInt32(string name, int value) => (int?)element.Attribute(name) ?? value;
        public bool GetBoolean(string name, bool value) => (bool?)element.Attribute(name) ?? value;
        public void SetInt32(string name, int value) => element.SetAttributeValue(name, value);
        public void SetBoolean(string name, bool value) => element.SetAttributeValue(name, value);
        public IEnumerator<XAttribute> GetEnumerator() => element.Attributes().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class StorageReader
    {
        public StorageReader(XElement element)
        {
            Properties = new StorageProperties(element);
        }

        public StorageProperties Properties { get; }
    }

    public class StorageWriter
    {
        public StorageWriter(XElement element)
        {
            Properties = new StorageProperties(element);
        }

        public StorageProperties Properties { get; }
    }
}
