// Stand-in for Windows UI Automation's COM client (Interop.UIAutomationClient), not the real interop assembly.
// There is no UI Automation on this machine: the desktop it sees has no windows, so every element found from a window
// handle is an empty window (no children, no descendants) and every search finds nothing. Written from the Revit
// add-in's calls only.
using System;
using System.Collections.Generic;

namespace Interop.UIAutomationClient
{
    public enum TreeScope
    {
        TreeScope_Children = 2,
        TreeScope_Descendants = 4,
    }

    public static class UIA_PropertyIds
    {
        public const int UIA_AutomationIdPropertyId = 30011;
        public const int UIA_ClassNamePropertyId = 30012;
        public const int UIA_ControlTypePropertyId = 30003;
        public const int UIA_NamePropertyId = 30005;
    }

    public static class UIA_ControlTypeIds
    {
        public const int UIA_ButtonControlTypeId = 50000;
        public const int UIA_TabItemControlTypeId = 50019;
        public const int UIA_WindowControlTypeId = 50032;
    }

    public static class UIA_PatternIds
    {
        public const int UIA_InvokePatternId = 10000;
        public const int UIA_SelectionItemPatternId = 10010;
        public const int UIA_WindowPatternId = 10009;
    }

    public interface IUIAutomationCondition
    {
    }

    public interface IUIAutomationInvokePattern
    {
        void Invoke();
    }

    public interface IUIAutomationWindowPattern
    {
        void Close();
    }

    public interface IUIAutomationSelectionItemPattern
    {
        int CurrentIsSelected { get; }
    }

    public interface IUIAutomationElementArray
    {
        int Length { get; }

        IUIAutomationElement GetElement(int index);
    }

    public interface IUIAutomationElement
    {
        string CurrentName { get; }

        int CurrentIsEnabled { get; }

        IUIAutomationElement? FindFirst(TreeScope scope, IUIAutomationCondition condition);

        IUIAutomationElementArray FindAll(TreeScope scope, IUIAutomationCondition condition);

        object? GetCurrentPattern(int patternId);

        object? GetCurrentPropertyValue(int propertyId);
    }

    public interface IUIAutomation
    {
        IUIAutomationElement ElementFromHandle(IntPtr hwnd);

        IUIAutomationCondition CreatePropertyCondition(int propertyId, object value);

        IUIAutomationCondition CreateAndCondition(IUIAutomationCondition condition1, IUIAutomationCondition condition2);
    }

    /// <summary>The UI Automation client object (Windows 7 interface).</summary>
    public class CUIAutomation : IUIAutomation
    {
        public IUIAutomationElement ElementFromHandle(IntPtr hwnd) => new Element();

        public IUIAutomationCondition CreatePropertyCondition(int propertyId, object value) => new Condition();

        public IUIAutomationCondition CreateAndCondition(IUIAutomationCondition condition1, IUIAutomationCondition condition2) => new Condition();

        /// <summary>A search condition; no search finds anything here, so it keeps nothing.</summary>
        private sealed class Condition : IUIAutomationCondition
        {
        }

        /// <summary>A window seen through its handle. Nothing lies below it on this machine.</summary>
        private sealed class Element : IUIAutomationElement
        {
            public string CurrentName => string.Empty;

            public int CurrentIsEnabled => 1;

            public IUIAutomationElement? FindFirst(TreeScope scope, IUIAutomationCondition condition) => null;

            public IUIAutomationElementArray FindAll(TreeScope scope, IUIAutomationCondition condition) => new ElementArray(new List<IUIAutomationElement>());

            public object? GetCurrentPattern(int patternId) => null;

            // The add-in reads only the class name.
            public object? GetCurrentPropertyValue(int propertyId) => propertyId == UIA_PropertyIds.UIA_ClassNamePropertyId ? string.Empty : null;
        }

        private sealed class ElementArray : IUIAutomationElementArray
        {
            private readonly IList<IUIAutomationElement> elements;

            public ElementArray(IList<IUIAutomationElement> elements)
            {
                this.elements = elements;
            }

            public int Length => elements.Count;

            public IUIAutomationElement GetElement(int index) => elements[index];
        }
    }

    /// <summary>The UI Automation client object (Windows 8 interface); the same client here.</summary>
    public class CUIAutomation8 : CUIAutomation
    {
    }
}
