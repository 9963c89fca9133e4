using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace Renmeza.Torridon.LookAndFeel
{
    /// <summary>
    ///     Display text of enum values: their [Description], or their name when they have none
    /// </summary>
    public static class EnumHandler
    {
        /// <summary>
        /// Returns the enum name when the value has no [Description], or when it is not a single
        /// named member (a cast number or combined flags), because GetField then returns null.
        /// </summary>
        public static string GetDescriptionFromEnum(Enum Value)
        {
            // The null-conditional skips the rest of the chain when GetField finds no field,
            // leaving Description null.
            DescriptionAttribute Description = (DescriptionAttribute)Value.GetType().GetField(Value.ToString())?
                .GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault();
            return Description != null ? Description.Description : Value.ToString();
        }

        /// <summary>The enum value whose description (or name) is the text</summary>
        public static T GetEnumFormDescription<T>(string Description) where T : struct
        {
            // Descriptions and names are checked in declaration order and the first match wins, so
            // aliases resolve to the first declared member.
            foreach (T Value in Enum.GetValues(typeof(T)))
            {
                if (GetDescriptionFromEnum((Enum)(object)Value) == Description) return Value;
            }
            // Falls back to a case-insensitive name or a numeric string. Enum.Parse throws
            // ArgumentException when neither matches.
            return (T)Enum.Parse(typeof(T), Description, true);
        }
    }

    /// <summary>
    ///     Shows a cursor on a control until disposed
    /// </summary>
    public class DisplayCursor : IDisposable
    {
        private readonly Control mControl;
        private readonly Cursor mPrevious;

        /// <summary>
        /// The cursor in place before this one is captured so that Dispose can put it back.
        /// Subclasses choose the shown cursor.
        /// </summary>
        protected DisplayCursor(Control Control, Cursor Shown)
        {
            mControl = Control;
            mPrevious = Control.Cursor;
            Control.Cursor = Shown;
        }

        public void Dispose()
        {
            // Restores the cursor captured at construction, even if something else changed it in
            // the meantime.
            mControl.Cursor = mPrevious;
        }
    }

    public class DisplayWaitCursor : DisplayCursor
    {
        public DisplayWaitCursor(Control Control) : base(Control, Cursors.WaitCursor)
        {
        }
    }

    public class DisplayAppStartingCursor : DisplayCursor
    {
        public DisplayAppStartingCursor(Control Control) : base(Control, Cursors.AppStarting)
        {
        }
    }

    /// <summary>
    ///     Lets the forms designer open a form derived from an abstract form, by describing it as its concrete base
    /// </summary>
    public class DescriptionProvider<TAbstract, TBase> : TypeDescriptionProvider
    {
        /// <summary>
        /// Wraps the abstract type's existing provider, so everything not overridden below still
        /// delegates to it.
        /// </summary>
        public DescriptionProvider() : base(TypeDescriptor.GetProvider(typeof(TAbstract)))
        {
        }

        public override Type GetReflectionType(Type ObjectType, object Instance)
        {
            // The designer reflects over TBase in place of the abstract type, which it could not
            // instantiate.
            return ObjectType == typeof(TAbstract) ? typeof(TBase) : base.GetReflectionType(ObjectType, Instance);
        }

        public override object CreateInstance(IServiceProvider Provider, Type ObjectType, Type[] ArgTypes, object[] Args)
        {
            // Creates a TBase whenever the abstract type is requested; any other type passes
            // through unchanged.
            return base.CreateInstance(Provider, ObjectType == typeof(TAbstract) ? typeof(TBase) : ObjectType, ArgTypes, Args);
        }
    }
}
