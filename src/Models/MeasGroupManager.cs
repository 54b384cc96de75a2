/*
 * Keeps a set of measurement groups, announces each change through Rx subjects and renames groups
 * whose names clash. Callers add, remove or replace groups. Each change updates the set first and
 * then pushes the affected groups and the whole set to subscribers. Two import paths rebuild the
 * set, one from a model tree's structure items and one from the groups found on measurable points.
 * Both rewrite the points' Group attribute to match the kept groups before ReplaceMeasGroups
 * publishes the result. A static registry of live managers, filled by the constructor and emptied
 * by Dispose, lets static lookups find the manager holding a group, and a mirror of the model tree
 * pairs structure items with linked groups.
 */
namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Models
{
    #region Using Directives

    using NorleZo.ApplicationFramework.Undo;
    using NorleZo.MeasuringSetup.Abstraction;
    using NorleZo.MeasuringSetup.Sensors;
    using NorleZo.MeasuringSetup.UI;
    using NorleZo.ThreeDModel;
    using NorleZo.ThreeDModel.UI;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;

    #endregion Using Directives
    /// <summary>
    /// The central hub of groups handling.
    /// </summary>
    public class MeasGroupManager : IDisposable
    {
        #region Private Fields

        /// <summary>
        /// The events below publish this set instance itself, not a copy, so a subscriber that
        /// enumerates later sees the set's later contents. Its enumeration order also decides
        /// GetIndexOf.
        /// </summary>
        private readonly HashSet<MeasGroup> measGroups = new HashSet<MeasGroup>();
        /// <summary>
        /// Each of these three carries only what one call changed: the added groups, the removed
        /// groups, or the full new set after a replace.
        /// </summary>
        private readonly Subject<IEnumerable<MeasGroup>> groupsAdded = new Subject<IEnumerable<MeasGroup>>();
        private readonly Subject<IEnumerable<MeasGroup>> groupsRemoved = new Subject<IEnumerable<MeasGroup>>();
        private readonly Subject<IEnumerable<MeasGroup>> groupsReplaced = new Subject<IEnumerable<MeasGroup>>();
        /// <summary>
        /// Replays only the latest full set to new subscribers. Nothing is pushed until the first
        /// add, remove or replace.
        /// </summary>
        private readonly ReplaySubject<IEnumerable<MeasGroup>> allGroups = new ReplaySubject<IEnumerable<MeasGroup>>(1);
        /// <summary>
        /// Called afresh each time the import or remove methods need to know which points carry
        /// which group, so it must be non-null for them.
        /// </summary>
        private readonly Func<Dictionary<IMeasGroup, List<MeasurablePoint>>> getAssignedGroups;
        private readonly Subject<Unit> modelTreeChanged = new Subject<Unit>();
        /// <summary>
        /// Starts true. The UseCadTree setter pushes every assignment, even one equal to the
        /// current value.
        /// </summary>
        private readonly BehaviorSubject<bool> useCadTree = new BehaviorSubject<bool>(true);

        /// <summary>
        /// Owns the mirror tree's LinkedGroupItems and display-name subscriptions. It is disposed
        /// before each rebuild and on Dispose.
        /// </summary>
        private IDisposable linkedGroupTreeResources;
        private ItemBase linkedGroupTreeRootItem;

        #endregion Private Fields

        #region Public Constructors

        public MeasGroupManager(
            Func<Dictionary<IMeasGroup, List<MeasurablePoint>>> getAssignedGroups,
            IUndoService undoService = null)
        {
            // The instance is registered before any field is set and stays in the static registry
            // until Dispose is called.
            connectManager(this);
            this.getAssignedGroups = getAssignedGroups;
            this.UndoService = undoService;
        }

        #endregion Public Constructors

        #region Public Events

        public IObservable<IEnumerable<MeasGroup>> MeasGroupsReplacedObservable => this.groupsReplaced.AsObservable();

        public IObservable<IEnumerable<MeasGroup>> MeasGroupsAddedObservable => this.groupsAdded.AsObservable();

        public IObservable<IEnumerable<MeasGroup>> MeasGroupsRemovedObservable => this.groupsRemoved.AsObservable();

        public IObservable<IEnumerable<MeasGroup>> MeasGroupsObservable
            => this.allGroups.AsObservable();

        public IObservable<Unit> ModelTreeChangedObservable
            => this.modelTreeChanged.AsObservable();

        public IObservable<bool> UseCadTreeObservable
            => this.useCadTree.AsObservable();

        #endregion Public Events

        #region Public Properties

        public IEnumerable<MeasGroup> MeasGroups { get => this.measGroups; }

        public ItemBase LinkedGroupTreeRootItem { get => this.linkedGroupTreeRootItem; }

        #endregion Public Properties
        #region Public Properties

        /// <summary>
        /// Gets the undo service.
        /// </summary>
        /// <value>
        /// The undo service.
        /// </value>
        public IUndoService UndoService
        {
            get;
        }

        public bool UseCadTree { get => this.useCadTree.Value; set => this.useCadTree.OnNext(value); }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Looks for the manager that holds the group in the static registry. When no manager holds
        /// it, the name is returned unchanged. The group itself is left out of the comparison, so a
        /// rename in case only keeps the new name.
        /// </summary>
        public static string GetUniqueName(MeasGroup targetGroup, string targetName)
        {
            // The first registered manager whose set contains the group decides the name. Managers
            // registered later are not asked.
            foreach (MeasGroupManager manager in managers)
            {
                if (manager.measGroups.Contains(targetGroup))
                {
                    return manager.getUniqueGroupName(targetName, targetGroup);
                }
            }
            return targetName;
        }

        public static int GetIndexOf(MeasGroup targetGroup)
        {
            foreach (MeasGroupManager manager in managers)
            {
                if (manager.measGroups.Contains(targetGroup))
                {
                    // Position in the set's enumeration order, taken from a copied list. The
                    // method returns -1 when no registered manager holds the group.
                    return manager.MeasGroups.ToList().IndexOf(targetGroup);
                }
            }
            return -1;
        }

        public void UpdateLinkedGroupTree(ModelTreeItem rootItem = null)
        {
            // The old tree's items and subscriptions are released before anything is built, so a
            // null root leaves no tree and a null LinkedGroupTreeRootItem.
            this.linkedGroupTreeResources?.Dispose();
            this.linkedGroupTreeResources = null;
            this.linkedGroupTreeRootItem = null;
            if (rootItem != null)
            {
                CompositeDisposable resources = new CompositeDisposable();
                this.linkedGroupTreeRootItem = this.buildLinkedGroupTree(rootItem, resources);
                this.linkedGroupTreeResources = resources;
            }
            // Fires on every call, including one that only clears the tree.
            this.modelTreeChanged.OnNext(Unit.Default);
        }

        public void ImportAndReplaceModelGroups(ModelTreeItem rootItem)
        {
            // A structure name that appears twice gives two entries, and each entry can keep or
            // create one group.
            List<string> parts = rootItem.GetModelStructureItems().Select(item => item.ModelStructure.Name).ToList();
            List<MeasGroup> newGroups = new List<MeasGroup>();
            bool reused = false;
            foreach (MeasGroup group in this.MeasGroups)
            {
                if (group.LinkedModelPart == null)
                {
                    newGroups.Add(group);
                }
                else
                {
                    // A linked group survives only while its part is still listed. Removing the
                    // name drops a second group linked to the same part, unless the name was
                    // listed twice. Example: parts [A, B], groups linked to A and C, plus an
                    // unlinked X. A and X are kept, C is dropped, and B gets a new group.
                    if (parts.Any(part => part == group.LinkedModelPart))
                    {
                        newGroups.Add(group);
                        parts.Remove(group.LinkedModelPart);
                        reused = true;
                    }
                }
            }
            foreach (string newPart in parts)
            {
                // Each leftover part gets a new group named after it, with the part also passed as
                // its link.
                newGroups.Add(new MeasGroup(newPart, newPart));
            }

            // remove unnecessary group information from points
            Dictionary<IMeasGroup, List<MeasurablePoint>> assignedGroups = this.getAssignedGroups();
            foreach (var item in assignedGroups)
            {
                // This runs before the replace, while the map still holds the old groups, so the
                // points of a dropped group such as C lose their Group attribute. Membership goes
                // through List.Contains and therefore the groups' Equals.
                if (!newGroups.Contains(item.Key))
                {
                    item.Value.ForEach(point => point.AttributeStorage.RemoveAttribute<Group>());
                }
            }

            // replace groups
            ReplaceMeasGroups(newGroups);
            // Logged only when at least one linked group was kept.
            if (reused)
            {
                userLogger.Info(Properties.MeasurementPointLibrary_Module_Strings.Descr_UserLogger_Info_GroupsReused);
            }
        }

        public void ImportAndReplaceGroups(IEnumerable<MeasurablePoint> points)
        {
            List<MeasurablePoint> assignedPoints = points.Where(point => point.HasGroup()).ToList();
            // Distinct merges equal group objects, so each imported group is listed once however
            // many points carry it.
            List<IMeasGroup> importedGroups = assignedPoints.Select(p => p.GetGroup()).Distinct().ToList();
            List<MeasGroup> newGroups = new List<MeasGroup>();
            bool reused = false;
            foreach (MeasGroup group in this.MeasGroups)
            {
                if (group.LinkedModelPart == null)
                {
                    // The name test is exact and case-sensitive. An unlinked group that shares a
                    // name with an imported group is dropped here.
                    if (importedGroups.All(g => g.Name != group.Name))
                    {
                        newGroups.Add(group);
                    }
                }
                else
                {
                    newGroups.Add(group);
                    // Only the first imported group linked to the same part is merged. Its points
                    // are moved onto the existing group, and it leaves the list so no new group is
                    // made for it.
                    IMeasGroup importedGroup = importedGroups.FirstOrDefault(g => g.LinkedModelPart == group.LinkedModelPart);
                    if (importedGroup != null)
                    {
                        foreach (MeasurablePoint point in assignedPoints.Where(point => point.GetGroup() == importedGroup))
                        {
                            point.AttributeStorage.SetAttribute(new Group(group));
                        }
                        importedGroups.Remove(importedGroup);
                        reused = true;
                    }
                }
            }
            // Fetched after the reassignments above.
            Dictionary<IMeasGroup, List<MeasurablePoint>> assignedGroups = this.getAssignedGroups();
            foreach (IMeasGroup importedGroup in importedGroups)
            {
                // Groups created from imported points are always unlinked, even when the imported
                // group had a link. The points of an unlinked group dropped for its name move to
                // the new group as well.
                MeasGroup newGroup = new MeasGroup(importedGroup.Name, null);
                // This query is evaluated lazily inside the loop. this.measGroups still holds the
                // old set because the replace has not run yet. Example: an imported "X" and an
                // existing unlinked "X" both end up with their points on the new "X".
                IEnumerable<MeasurablePoint> droppedGroupPoints = assignedGroups
                    .Where(item => item.Key is MeasGroup group && this.measGroups.Contains(group) && group.LinkedModelPart == null && group.Name == importedGroup.Name)
                    .SelectMany(item => item.Value);
                foreach (MeasurablePoint point in assignedPoints.Where(point => point.GetGroup() == importedGroup).Concat(droppedGroupPoints))
                {
                    point.AttributeStorage.SetAttribute(new Group(newGroup));
                }
                newGroups.Add(newGroup);
            }

            // replace groups
            this.ReplaceMeasGroups(newGroups);
            if (reused)
            {
                userLogger.Info(Properties.MeasurementPointLibrary_Module_Strings.Descr_UserLogger_Info_GroupsReused);
            }
        }

        private ItemBase buildLinkedGroupTree(ItemBase modelTreeNode, CompositeDisposable resources)
        {
            ItemBase item;
            if (modelTreeNode is ModelStructureItem modelStructureItem)
            {
                // The group is looked up once, when the tree is built. A part with no linked group
                // gets null, and the first match wins when several groups link the same part.
                LinkedGroupItem linkedItem = new LinkedGroupItem(this.MeasGroups.FirstOrDefault(group => group.LinkedModelPart == modelStructureItem.ModelStructure.Name), modelTreeNode.ID);
                resources.Add(linkedItem);
                item = linkedItem;
            } else
            {
                // Other nodes get a plain item carrying the node's name and ID.
                item = new ItemBase(modelTreeNode.Name, modelTreeNode.ID, null);
            }
            // Display names flow one way, from the mirror item to the model tree node. Disposing
            // the resources stops these writes.
            resources.Add(item.DisplayNameObservable.Subscribe(displayName =>
            {
                modelTreeNode.DisplayName = displayName;
            }));
            if (modelTreeNode.HasChildren())
            {
                // Only children that are ItemBase are mirrored, and each mirror item copies its
                // node's ID.
                foreach (ItemBase child in modelTreeNode.GetChildren().OfType<ItemBase>())
                {
                    item.Host(this.buildLinkedGroupTree(child, resources));
                }
            }

            return item;
        }

        public void ReplaceMeasGroups(IEnumerable<MeasGroup> newGroups)
        {
            // Clearing first means no old group survives unless it is passed again. Null or empty
            // input leaves the set empty and still fires both events.
            this.measGroups.Clear();
            List<MeasGroup> actualNewGroups = newGroups?.ToList();
            if (actualNewGroups != null && actualNewGroups.Any())
            {
                foreach (MeasGroup measGroup in actualNewGroups)
                {
                    // Only groups already taken from this same input are compared, and a clash
                    // renames the incoming object itself. Example: ["A", "a "] turns "a " into "a
                    // 1". Passing the same reference twice renames nothing, and the HashSet keeps
                    // one entry.
                    if (this.measGroups.Any(group => group.Name.Trim().Equals(measGroup.Name.Trim(), StringComparison.CurrentCultureIgnoreCase) && !ReferenceEquals(group, measGroup)))
                    {
                        measGroup.Name = this.getUniqueGroupName(measGroup.Name);
                    }

                    this.measGroups.Add(measGroup);
                }
            }

            // Both events carry the live set.
            this.groupsReplaced.OnNext(this.measGroups);
            this.allGroups.OnNext(this.measGroups);
        }

        public void AddMeasGroup(MeasGroup newGroup)
        {
            // Events fire only when the group was actually added.
            if (this.addMeasGroup(newGroup))
            {
                this.groupsAdded.OnNext(new List<MeasGroup> { newGroup });
                this.allGroups.OnNext(this.measGroups);
            }
        }

        /// <summary>
        /// Raises one added event listing every group that was new. Nothing fires if none were.
        /// </summary>
        public void AddMeasGroups(IEnumerable<MeasGroup> groups)
        {
            List<MeasGroup> addedGroups = new List<MeasGroup>();
            foreach (MeasGroup item in groups)
            {
                if (this.addMeasGroup(item))
                {
                    addedGroups.Add(item);
                }
            }

            if (addedGroups.Any())
            {
                this.groupsAdded.OnNext(addedGroups);
                this.allGroups.OnNext(this.measGroups);
            }
        }

        /// <summary>
        /// No group is excluded from the comparison.
        /// </summary>
        public string GetUniqueGroupName(string groupName)
        {
            return this.getUniqueGroupName(groupName);
        }

        public void RemoveGroups(IEnumerable<MeasGroup> groups)
        {
            // Removes each group even if points are still assigned to it, stripping their Group
            // attribute.
            this.removeGroups(groups, true);
        }

        public bool TryRemoveGroups(IEnumerable<MeasGroup> groups)
        {
            // Refuses groups that still have points. Returns true when at least one group was
            // removed.
            return this.removeGroups(groups, false);
        }
        public Undo.AddMeasGroupAction GetUndoableActionAddMeasGroup(List<MeasGroup> groups)
        {
            // The action is built from the TryRemoveGroups and AddMeasGroups delegates and the
            // given list.
            return new Undo.AddMeasGroupAction(this.TryRemoveGroups, this.AddMeasGroups, groups);
        }

        public Miscellaneous.DeleteMeasGroupAction GetUndoableActionDeleteMeasGroup(List<MeasGroup> removeGroups)
        {
            return new Miscellaneous.DeleteMeasGroupAction(this.TryRemoveGroups, this.AddMeasGroups, removeGroups);
        }

        #endregion Public Methods

        #region Private Methods

        private bool addMeasGroup(MeasGroup newGroup)
        {
            // The same object is never added twice. Returning false makes the callers publish
            // nothing.
            if (this.measGroups.Any(item => ReferenceEquals(item, newGroup)))
            {
                return false;
            }

            // This test ignores case but not surrounding spaces, so "Door " is added unchanged
            // next to "Door".
            if (this.measGroups.Any(item => item.Name.Equals(newGroup.Name, StringComparison.CurrentCultureIgnoreCase)))
            {
                newGroup.Name = this.getUniqueGroupName(newGroup.Name);
            }

            this.measGroups.Add(newGroup);
            return true;
        }
        private bool removeGroups(IEnumerable<MeasGroup> removeGroups, bool forceRemove)
        {
            List<MeasGroup> actuallyRemovedGroups = new List<MeasGroup>();
            // The map is read once, before any group is removed.
            Dictionary<IMeasGroup, List<MeasurablePoint>> assignedGroups = this.getAssignedGroups();
            foreach (MeasGroup group in removeGroups)
            {
                if (forceRemove || this.canRemoveMeasGroup(group, assignedGroups))
                {
                    // With force, the group's points lose their Group attribute before the group
                    // leaves the set.
                    if (assignedGroups.ContainsKey(group))
                    {
                        assignedGroups[group].ForEach(point => point.AttributeStorage.RemoveAttribute<Group>());
                    }
                    // The result of Remove is not checked, so every group that passes the test is
                    // listed in the removed event.
                    this.measGroups.Remove(group);
                    actuallyRemovedGroups.Add(group);
                }
            }

            if (actuallyRemovedGroups.Any())
            {
                this.groupsRemoved.OnNext(actuallyRemovedGroups);
                this.allGroups.OnNext(this.measGroups);
                return true;
            }
            return false;
        }

        private bool canRemoveMeasGroup(MeasGroup group, Dictionary<IMeasGroup, List<MeasurablePoint>> assignedGroups)
        {
            // A group whose point list is empty counts as free to remove.
            if (assignedGroups.ContainsKey(group) && assignedGroups[group].Any())
            {
                string labels = string.Empty;
                int count = 0;
                foreach (MeasurablePoint point in assignedGroups[group])
                {
                    labels += $"\n{point.GetDisplayName()}";
                    count++;
                    // At most six point names are listed. After the sixth, "\n ..." is appended
                    // and the loop stops.
                    if (count > 5)
                    {
                        labels += "\n ...";
                        break;
                    }
                }
                // This warning is the only report of a denial. The caller only sees that the group
                // is still in the set.
                userLogger.Warn(string.Format(Properties.MeasurementPointLibrary_Module_Strings.Descr_UserLogger_DeletionGroupDenied, group.Name, labels));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the name unchanged when no group has it, ignoring case and surrounding spaces
        /// as the clash test in ReplaceMeasGroups does. Otherwise it strips
        /// trailing digits and numbers from 1 upward, taking the first free name. For example,
        /// "Door2" with "Door2" and "Door 1" taken becomes "Door 2". The parsed old suffix is never
        /// used for the result, so numbering always restarts at 1. The renamed group, if given, is
        /// not compared.
        /// </summary>
        private string getUniqueGroupName(string groupName, MeasGroup renamedGroup = null)
        {
            // The group being renamed is skipped through the != comparison.
            if (!this.measGroups.Any(group => group != renamedGroup && group.Name.Trim().Equals(groupName.Trim(), StringComparison.CurrentCultureIgnoreCase)))
            {
                return groupName;
            }

            int suffixNumber = 1;
            string suffixString = string.Empty;
            string baseString = groupName;
            // Strips the trailing characters that char.IsNumber accepts, which covers any Unicode
            // numeric character. Example: "Door12" leaves the base "Door", and an all-digit name
            // leaves an empty base.
            while (baseString.Length > 0 && char.IsNumber(baseString.Last()))
            {
                char number = baseString.Last();
                suffixString = Convert.ToString(number) + suffixString;
                baseString = baseString.Remove(baseString.Length - 1);
            }
            int.TryParse(suffixString, out int suffixStringNumber);

            // A numbered name is the trimmed base, a space and the number, so "Door12" first tries
            // "Door 1".
            string newName = baseString.Trim() + " " + suffixNumber;
            // newName is already trimmed, so only the existing names need trimming before the
            // comparison.
            while (this.measGroups.Any(group => group != renamedGroup && group.Name.Trim().Equals(newName, StringComparison.CurrentCultureIgnoreCase)))
            {
                newName = baseString.Trim() + " " + (++suffixNumber);
            }
            return newName;
        }
        #endregion Private Methods
        #region Private Fields

        /// <summary>
        /// Live managers in registration order. The static lookups search them in this order.
        /// </summary>
        private static readonly List<MeasGroupManager> managers = new List<MeasGroupManager>();

        /// <summary>
        /// Logger that is used to write messages to the user interface output panel.
        /// </summary>
        private static readonly ILog userLogger = LogManager.GetLogger(NorleZo.MeasurementPointLibrary.Properties.MeasurementPointLibrary_Strings.Label_UserLogger_MeasurementPointLibrary);

        #endregion Private Fields

        #region Public Disposable

        public void Dispose()
        {
            this.linkedGroupTreeResources?.Dispose();
            this.linkedGroupTreeResources = null;

            // From here on, the static lookups no longer find groups held by this manager.
            disconnectManager(this);
        }

        private static void connectManager(MeasGroupManager manager)
        {
            managers.Add(manager);
        }
        private static void disconnectManager(MeasGroupManager manager)
        {
            managers.Remove(manager);
        }
        #endregion Public Disposable
    }
}
