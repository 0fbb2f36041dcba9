// Stand-in for Add-in Express (AddinExpress.MSO): the ribbon tab, group, box and button that a
// module keeps in its container.
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AddinExpress.MSO
{
    public enum ADXRibbons
    {
        msrOutlookMailCompose,
    }

    public enum ADXRibbonXControlSize
    {
        Regular,
        Large,
    }

    // the control that Office hands to a callback
    public interface IRibbonControl
    {
    }

    public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);

    public class ADXRibbonControl : Component
    {
        public ADXRibbonControl(IContainer container)
        {
            container.Add(this);
        }

        public string Id { get; set; }

        public string Caption { get; set; }

        public ADXRibbons Ribbons { get; set; }

        public Color ImageTransparentColor { get; set; }

        public List<ADXRibbonControl> Controls { get; } = new List<ADXRibbonControl>();
    }

    public class ADXRibbonTab : ADXRibbonControl
    {
        public ADXRibbonTab(IContainer container) : base(container)
        {
        }

        public string IdMso { get; set; }
    }

    public class ADXRibbonGroup : ADXRibbonControl
    {
        public ADXRibbonGroup(IContainer container) : base(container)
        {
        }
    }

    public class ADXRibbonBox : ADXRibbonControl
    {
        public ADXRibbonBox(IContainer container) : base(container)
        {
        }
    }

    /// <summary>
    /// Office's IRibbonControl exposes Id, Context and Tag. This stub's interface has no members,
    /// so handlers can read nothing through it.
    /// </summary>
    public class ADXRibbonButton : ADXRibbonControl, IRibbonControl
    {
        public ADXRibbonButton(IContainer container) : base(container)
        {
        }

        public string Description { get; set; }

        public string ScreenTip { get; set; }

        public string SuperTip { get; set; }

        public int Image { get; set; }

        public ImageList ImageList { get; set; }

        public ADXRibbonXControlSize Size { get; set; }

        public bool ToggleButton { get; set; }

        public bool Pressed { get; set; }

        public event ADXRibbonOnAction_EventHandler OnClick;

        // a press flips a toggle button, then tells the module the new state
        internal void Press()
        {
            if (ToggleButton)
            {
                Pressed = !Pressed;
            }
            OnClick?.Invoke(this, this, Pressed);
        }
    }
}
