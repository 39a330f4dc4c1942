/*
 * Checks that the converter for SessionTimeZone shows each value by a display name for a real
 * culture, keeps the bare enum name for the invariant culture, and reads both forms back. A
 * property descriptor on Holder reaches the converter through a minimal Context, so the converter
 * can see which property it serves.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Xunit;

namespace ASPSessions.Tests
{
    public class SettingsTests : TestSetup
    {
        [Fact]
        public void Time_zone_choice_shows_its_localised_name_and_is_saved_by_its_enum_name()
        {
            PropertyDescriptor property = TypeDescriptor.CreateProperty(typeof(Holder), "Zone", typeof(SessionTimeZone));
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(SessionTimeZone));
            Context context = new Context(property);
            CultureInfo english = CultureInfo.GetCultureInfo("en-US");

            // For the same value, en-US gives a display name and the invariant culture gives the
            // enum name, which is the form that is saved.
            Assert.Equal("Frankfurt (CET)", converter.ConvertTo(context, english, SessionTimeZone.Frankfurt, typeof(string)));
            Assert.Equal("Frankfurt", converter.ConvertTo(context, CultureInfo.InvariantCulture, SessionTimeZone.Frankfurt, typeof(string)));
            Assert.Equal(SessionTimeZone.Frankfurt, converter.ConvertFrom(context, english, "Frankfurt (CET)"));
            Assert.Equal(SessionTimeZone.Tokyo, converter.ConvertFrom(context, CultureInfo.InvariantCulture, "Tokyo"));
            // The converter offers eight standard values.
            Assert.Equal(8, converter.GetStandardValues(context).Count);
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("de-AT");
            // The culture argument is still en-US, yet the German name comes back, so the display
            // text follows CurrentUICulture.
            Assert.Equal("Tokio", converter.ConvertTo(context, english, SessionTimeZone.Tokyo, typeof(string)));
        }

        public class Holder
        {
            public SessionTimeZone Zone { get; set; }
        }

        /// <summary>
        /// Carries only the property descriptor; its container, instance and services are null, and
        /// change notifications do nothing.
        /// </summary>
        private sealed class Context : ITypeDescriptorContext
        {
            public Context(PropertyDescriptor property) { PropertyDescriptor = property; }
            public PropertyDescriptor PropertyDescriptor { get; }
            public IContainer Container { get { return null; } }
            public object Instance { get { return null; } }
            public void OnComponentChanged() { }
            public bool OnComponentChanging() { return true; }
            public object GetService(Type serviceType) { return null; }
        }
    }
}
