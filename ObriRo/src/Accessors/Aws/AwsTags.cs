/*
 * Builds the tag and state filters used to find EC2 instances belonging to a site. Helpers produce
 * lists of (name, values) tuples, such as an Owner tag "ZCA-<site id>" or the four non-terminated
 * instance states. GetTagsFilter converts such tuples into SDK Filter objects, and callers may add
 * tuples to a returned list before converting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.EC2;
using Amazon.EC2.Model;

namespace ObriRo.Accessors.Aws
{
    public static class AwsTags
    {
        private const string c_tagKeyPrefixFilterName = "tag:";
        private const string c_tagKeyFilterName = "tag-key";
        private const string c_tagValueFilterName = "tag-value";

        public static List<Tuple<string, List<string>>> GetTagsFilterForZcaOwner(Guid? siteIdentifier)
        {
            // For site g the list holds one tuple, ("Owner", ["ZCA-g"]), which GetTagsFilter turns
            // into a "tag:Owner" filter.
            return GetTagsFilterForOwner(new List<string> { GetZCAOwnerName(siteIdentifier) });
        }


        public static string GetZasaInstanceName(Guid? siteIdentifier)
        {
            var awsTweaks = new AwsTweaks();
            // A non-empty suffix needs its own trailing space, since it is placed directly before
            // the parenthesis.
            var zasaNameSuffix = awsTweaks.GetZasaInstanceNameSuffix();

            // The suffix defaults to empty, giving for example "Ixdavan AWS Snapshot Adapter
            // (guid)".
            return $"Ixdavan AWS Snapshot Adapter {zasaNameSuffix}({siteIdentifier})";
        }

        public static List<Tuple<string, List<string>>> GetNotTerminatedInstancesFilter()
        {
            // Shutting-down and terminated instances are left out by listing only the four other
            // states.
            List<Tuple<string, List<string>>> tagFilter = new List<Tuple<string, List<string>>>
            {
                new Tuple<string, List<string>>("instance-state-name",
                    new List<string>
                    {
                        InstanceStateName.Pending,
                        InstanceStateName.Running,
                        InstanceStateName.Stopping,
                        InstanceStateName.Stopped
                    })
            };

            return tagFilter;
        }

        /// <summary>
        /// Method to create AWS tag filters from list of tuples of tags names and values.
        /// Supports 3 options:
        /// 1. Tag key without value
        /// 2. Any tag with the provided values 
        /// 3. Full name for tag and list of values for tag
        /// </summary>
        /// <param name="tagsFilter">List of tuples of tags names and values</param>
        /// <returns></returns>
        public static List<Filter> GetTagsFilter(List<Tuple<string, List<string>>> tagsFilter)
        {
            var filters = new List<Filter>();
            foreach (var tagFilter in tagsFilter)
            {
                var tagName = tagFilter.Item1;
                var tagValues = tagFilter.Item2;

                // A non-blank name with values gives "tag:<name>" matching any of those values. A
                // non-blank name with null or empty values gives "tag-key" matching any resource
                // that has the key, so ("Ixdavan ZSAT", null) finds resources with that tag
                // whatever its value. A blank name with values gives "tag-value", matching those
                // values under any key, and a blank name with an empty list adds nothing.
                if (!string.IsNullOrWhiteSpace(tagFilter.Item1))
                {
                    filters.Add(tagValues != null && tagValues.Any() ?
                                new Filter { Name = c_tagKeyPrefixFilterName + tagName, Values = tagValues } :
                                new Filter { Name = c_tagKeyFilterName, Values = new List<string> { tagName } });
                }
                else
                {
                    if (tagValues.Any())
                    {
                        filters.Add(new Filter { Name = c_tagValueFilterName, Values = tagValues });
                    }
                }
            }

            return filters;
        }

        private static List<Tuple<string, List<string>>> GetTagsFilterForOwner(List<string> ownerValues)
        {
            return new List<Tuple<string, List<string>>>
            {
                new Tuple<string, List<string>>("Owner", ownerValues)
            };
        }

        private static string GetZCAOwnerName(Guid? siteIdentifier)
        {
            // A null site id produces "ZCA-".
            return "ZCA-" + siteIdentifier;
        }
    }
}
