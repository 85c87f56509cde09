/*
 * Builds an in-memory copy of a Britetix state: each application the template lists is wrapped up
 * front, and names requested later are wrapped on first lookup and cached, so repeated calls
 * return the same wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quavavo.Britetix.State
{
    public sealed class VirtualBritetix : AbstractBritetix
    {
        private readonly Dictionary<ApplicationName, BritetixApplication> _applications;
        private readonly AbstractBritetix _template;

        public override IEnumerable<BritetixApplication> Applications => _applications.Values;

        public override BritetixApplication GetApplication(ApplicationName applicationName)
        {
            lock (_applications)
            {
                // If the template returns null for an unknown name, the VirtualApplication
                // constructor throws and nothing is cached.
                return _applications.TryGetValue(applicationName, out var application)
                    ? application
                    : _applications[applicationName] = new VirtualApplication(_template.GetApplication(applicationName));
            }
        }

        public VirtualBritetix(AbstractBritetix template)
        {
            if (template == null)
                throw new ArgumentNullException(nameof(template));

            _template = template;
            // Duplicate names in the template's list make ToDictionary throw.
            _applications = template.Applications.Select(app => new VirtualApplication(app)).ToDictionary(key => key.ApplicationName, value => (BritetixApplication)value);
        }
    }
}
