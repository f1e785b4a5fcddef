/*
 * Builds a tree of hubs that routes per-frame input, update, render and save events, and ties it
 * to a manager that turns raw controller input into those events once per tick. Each CHub stores
 * its handler delegates in its parent's collections, so a parent's Distribute methods call its
 * children's handlers. Mouse, key and render handlers are ordered by z, and nodes register their
 * own Distribute methods so events pass further down the tree. Hubs also combine their local
 * pause, enable, visibility, alpha and transform values with their ancestors' values. They
 * register hashed names in a static table, which lets one hub send a named action, with Lua stack
 * arguments, to another. CManager's OnTick calls its Raise methods in a fixed order, consuming
 * latched button flags and tracking the hovered and focused hubs by full name.
 */
using System;
using System.Collections.Generic;
using KeraLua;


namespace LORMETRO
{


    /// <summary>
    /// Owns one CManager, created on construction; the manager's input latches, frame count and
    /// root hub are static, so every Event instance shares them.
    /// </summary>
    public class Event
    {

        public Event.CManager Manager;

        public Event()
        {
            Manager = new Event.CManager();
        }





        /// <summary>
        /// A scene-graph node whose handler delegates live in its parent's collections, while its
        /// own collections hold its children's handlers. Its full name and aliases sit in the
        /// static idHash. A hub must be torn down with ManualDestructor, children before parents.
        /// </summary>
        public class CHub
        {


            #region Local State
            /// <summary>
            /// One set of display values: localState holds what was set on this hub, and state
            /// holds the values after combining with every ancestor, which the Update methods
            /// recompute.
            /// </summary>
            private class State
            {
                public bool paused;
                public bool enabled;
                public bool visible;
                public float alpha;
                public NancyTRS transformTRS;
                public NancyTRS invTransformTRS;
                public string name;

                public State()
                {
                    paused = false;
                    enabled = true;
                    visible = true;
                    alpha = 1.0f;
                    // Identity transform and inverse, so a new hub leaves its parent's combined
                    // transform unchanged.
                    transformTRS = NancyTRS.identity;
                    invTransformTRS = NancyTRS.identity;
                    name = string.Empty;
                }
            }

            /// <summary>
            /// Values as set on this hub through SetPaused, SetName and the other setters.
            /// </summary>
            private State localState = new State();
            /// <summary>
            /// Values combined with the parent's state; state.name is the full slash-separated name
            /// whose hash is the key in idHash.
            /// </summary>
            private State state = new State();
            #endregion


            #region Hierarchy and Z-Order
            /// <summary>
            /// Sort key for this hub's mouse and render handlers in the parent's lists; for mouse
            /// events higher z is asked first, and for rendering higher z is drawn last.
            /// </summary>
            private double mouseZ;
            /// <summary>
            /// Sort key for the key-move, key-down and char handlers in the parent's lists.
            /// </summary>
            private double keyZ;

            private CHub parent;
            private List<CHub> children = new List<CHub>();

            /// <summary>
            /// This hub's own handlers. Each non-null one is also stored in the matching collection
            /// of the parent, and the Set, Register and Deregister methods keep the two in step.
            /// </summary>
            private ExitRequestDel exitRequest;
            private NewFrameDel newFrame;
            private MouseMoveDel mouseMove;
            private MouseBlockDel mouseBlock;
            private ChangeCursorDel changeCursor;
            private LeftDownDel leftDown;
            private LeftUpDel leftUp;
            private RightDownDel rightDown;
            private RightUpDel rightUp;
            private MouseScrollDel mouseScroll;
            private KeyMoveDel keyMove;
            private KeyDownDel keyDown;
            private CharDel charDel;
            private RunDel run;
            private RenderDel render;
            private SaveDel save;

            /// <summary>
            /// id is set to 0, meaning no name is registered, before Connect runs, because
            /// Connect's UpdateName deregisters any nonzero id. With a null parent Connect returns
            /// at once, so no full name is registered. Every hub, root or not, gets a unique alias
            /// afterwards. The suggested name is upper-cased here, and UpdateName may swap it for a
            /// counter name if it is empty, contains '/' or is taken.
            /// </summary>
            public CHub(CHub argParent, string suggestedLocalName, double argZ)
            {
                parent = argParent;
                mouseZ = argZ;
                keyZ = argZ;
                uniqueChildIdx = 0;

                id = 0;
                localState.name = suggestedLocalName.AcroToUpper();
                Connect();
                RegisterUniqueAlias();

            }

            //this is required before any CHub goes out of scope
            //because the CHub static method has hashes
            public virtual void ManualDestructor()
            {
                // Frees the unique alias first and returns its index to the recycled pool, then
                // frees every other alias, then the full name and parent registrations through
                // Disconnect. DeregisterAlias already drops the unique alias from aliases, so the
                // loop only meets aliases added through RegisterAlias. Children must be destroyed
                // before their parent; a remaining child is reported as fatal after this hub is
                // already detached.
                DeregisterUniqueAlias();
                for (int a=0; a< aliases.Count ; a++)
                    DeregisterID(aliases[a]);
                aliases.Clear();
                Disconnect();
                if (children.Count != 0)
                    ErrHand.Fatal("Scene graph was not properly maintained");
            }

            #region Collection of Accessor Methods
            /// <summary>
            /// Local accessors return what was set on this hub; the unprefixed ones return values
            /// combined with all ancestors.
            /// </summary>
            public NancyTRS LocalTransform() { return localState.transformTRS; }
            public NancyTRS LocalInvTransform() { return localState.invTransformTRS; }
            public string LocalName() { return localState.name; }
            public bool Paused() { return state.paused; }
            /// <summary>
            /// Counts as enabled only when also visible, so a hidden hub is not enabled even if its
            /// enabled flag is set.
            /// </summary>
            public bool Enabled() { return state.enabled && state.visible; }
            public bool Visible() { return state.visible; }
            public float Alpha() { return state.alpha; }
            public NancyTRS Transform() { return state.transformTRS; }
            public NancyTRS InvTransform() { return state.invTransformTRS; }
            public string Name() { return state.name; }

            public double MouseZ() { return mouseZ; }

            public double KeyZ() { return keyZ; }

            public string UniqueAlias() { return uniqueAlias; }

            public bool LocalPaused() { return localState.paused; }

            public bool LocalEnabled() { return localState.enabled && localState.visible; }

            public bool LocalVisible() { return localState.visible; }

            public float LocalAlpha() { return localState.alpha; }


            #endregion
            /// <summary>
            /// Undoes Connect. It drops the full-name entry from idHash and, if there is a parent,
            /// removes each handler of this hub from the parent's collections and this hub from the
            /// parent's children. The handler fields themselves are kept, so a later Connect can
            /// register them with a new parent. The deregistrations must run while parent is still
            /// set, since each one asserts and uses it.
            /// </summary>
            private void Disconnect()
            {
                // An id of 0 means no full name is registered, so there is nothing to remove.
                if (id != 0)
                {
                    DeregisterID(id);
                    id = 0;
                }
                if (parent == null)
                    return;
                DeregisterExitRequest();
                DeregisterNewFrame();
                DeregisterMouseMove();
                DeregisterMouseBlock();
                DeregisterChangeCursor();
                DeregisterLeftDown();
                DeregisterLeftUp();
                DeregisterRightDown();
                DeregisterRightUp();
                DeregisterMouseScroll();
                DeregisterKeyMove();
                DeregisterKeyDown();
                DeregisterChar();
                DeregisterRun();
                DeregisterRender();
                DeregisterSave();
                for (int a=0; a<parent.children.Count ; a++)
                {
                    if (parent.children[a] == this)
                    {
                        parent.children.Remove(this);
                        break;
                    }
                }
                parent = null;
            }


            /// <summary>
            /// Joins the parent by adding this hub to its children, recomputing the combined state
            /// and full name from the parent, and then registering any handlers already stored.
            /// During construction every handler field is still null, so those Register calls add
            /// nothing; they matter when SetParent moves a hub that already has handlers. Each
            /// Update reads the parent's combined values, so the parent must already be set.
            /// </summary>
            private void Connect()
            {
                if (parent == null)
                    return;
                parent.children.Add(this);
                UpdatePaused();
                UpdateEnabled();
                UpdateVisible();
                UpdateAlpha();
                UpdateTransform();
                UpdateName();
                RegisterExitRequest();
                RegisterNewFrame();
                RegisterMouseMove();
                RegisterMouseBlock();
                RegisterChangeCursor();
                RegisterLeftDown();
                RegisterLeftUp();
                RegisterRightDown();
                RegisterRightUp();
                RegisterMouseScroll();
                RegisterKeyMove();
                RegisterKeyDown();
                RegisterChar();
                RegisterRun();
                RegisterRender();
                RegisterSave();
            }

            public int ChildCount()
            {
                return children.Count;
            }
            #endregion


            #region Maintenance
            /// <summary>
            /// Moving to the same parent does nothing. Otherwise the hub is detached, losing its
            /// full name and parent registrations, and then reattached, which renames it under the
            /// new parent and re-registers its handlers at its current z values. Passing null
            /// leaves the hub detached with no full name.
            /// </summary>
            public void SetParent(CHub newParent)
            {
                if (parent == newParent)
                    return;
                Disconnect();
                parent = newParent;
                Connect();
            }

            /// <summary>
            /// Makes this hub a node: each of its handlers becomes its own Distribute method, so an
            /// event that reaches it from the parent's list is passed on to this hub's children.
            /// Each Set call asserts a parent.
            /// </summary>
            public void RegisterAllDefaults()
            {
                SetExitRequest(DistributeExitRequest);
                SetNewFrame(DistributeNewFrame);
                RegisterMouseDefaults();
                SetKeyMove(DistributeKeyMove);
                SetKeyDown(DistributeKeyDown);
                SetChar(DistributeChar);
                SetRun(DistributeRun);
                SetRender(DistributeRender);
                SetSave(DistributeSave);
            }

            /// <summary>
            /// Sets only the mouse handlers, so a hub can forward mouse events while its key, run,
            /// render and save handlers stay as they are.
            /// </summary>
            public void RegisterMouseDefaults()
            {
                SetMouseMove(DistributeMouseMove);
                SetMouseBlock(DistributeMouseBlock);
                SetChangeCursor(DistributeChangeCursor);
                SetLeftDown(DistributeLeftDown);
                SetLeftUp(DistributeLeftUp);
                SetRightDown(DistributeRightDown);
                SetRightUp(DistributeRightUp);
                SetMouseScroll(DistributeMouseScroll);
            }

            /// <summary>
            /// A root has no parent, so its events come from direct calls to its Distribute
            /// methods, as CManager does with mainHub.
            /// </summary>
            public static CHub CreateRoot(string suggestedLocalName)
            {
                return new CHub(null, suggestedLocalName, 0.0);
            }

            /// <summary>
            /// A node forwards every event kind to its children through RegisterAllDefaults.
            /// </summary>
            public CHub CreateNode(string suggestedLocalName, double z)
            {
                CHub node = new CHub(this, suggestedLocalName, z);
                node.RegisterAllDefaults();
                return node;
            }

            /// <summary>
            /// A leaf registers no handlers of its own, so it receives events only after Set
            /// methods are called on it.
            /// </summary>
            public CHub CreateLeaf(string suggestedLocalName, double z)
            {
                return new CHub(this, suggestedLocalName, z);
            }

            public HotspotHub CreateHotspot(string suggestedLocalName, double z)
            {
                CHub leaf = CreateLeaf(suggestedLocalName, z);
                return HotspotHub.ForHub_Create(leaf);
            }

            public TextHub CreateText(string suggestedLocalName, double z)
            {
                CHub leaf = CreateLeaf(suggestedLocalName, z);
                return TextHub.ForHub_Create(leaf);
            }

            #region Hierarchy and Z-Order
            /// <summary>
            /// Re-sorts each of this hub's mouse handlers, and its render handler, in the parent's
            /// lists under the new z; render follows mouseZ, not keyZ. Nothing happens on a root or
            /// when z is unchanged. Example: after SetMouseZ(5) the render entry's key becomes 500
            /// plus the parent's current tie counter.
            /// </summary>
            public void SetMouseZ(double arg)
            {
                if (parent == null || mouseZ == arg)
                    return;
                mouseZ = arg;
                if (mouseMove != null) parent.mouseMoves.Update(mouseMove, mouseZ);
                if (mouseBlock != null) parent.mouseBlocks.Update(mouseBlock, mouseZ);
                if (changeCursor != null) parent.changeCursors.Update(changeCursor, mouseZ);
                if (leftDown != null) parent.leftDowns.Update(leftDown, mouseZ);
                if (leftUp != null) parent.leftUps.Update(leftUp, mouseZ);
                if (rightDown != null) parent.rightDowns.Update(rightDown, mouseZ);
                if (rightUp != null) parent.rightUps.Update(rightUp, mouseZ);
                if (mouseScroll != null) parent.mouseScrolls.Update(mouseScroll, mouseZ);
                if (render != null) parent.renders.Update(render, mouseZ);
            }

            /// <summary>
            /// Same as SetMouseZ, but for the key-move, key-down and char handlers.
            /// </summary>
            public void SetKeyZ(double arg)
            {
                if (parent == null || keyZ == arg)
                    return;
                keyZ = arg;
                if (keyMove != null) parent.keyMoves.Update(keyMove, keyZ);
                if (keyDown != null) parent.keyDowns.Update(keyDown, keyZ);
                if (charDel != null) parent.charDels.Update(charDel, keyZ);
            }



            #endregion

            #region Registration and Deregistration
            /// <summary>
            /// Each Register adds the stored handler to the parent's collection: Replace with a
            /// null old value only adds, and a null handler adds nothing. Mouse and render entries
            /// use mouseZ and key entries use keyZ; the exit, new-frame, run and save lists are
            /// unordered.
            /// </summary>
            void RegisterExitRequest() { ErrHand.ASSERT(parent != null); parent.exitRequests.Replace(null, exitRequest); }
            void RegisterNewFrame() { ErrHand.ASSERT(parent != null); parent.newFrames.Replace(null, newFrame); }
            void RegisterMouseMove() { ErrHand.ASSERT(parent != null); parent.mouseMoves.Replace(null, mouseMove, mouseZ); }
            void RegisterMouseBlock() { ErrHand.ASSERT(parent != null); parent.mouseBlocks.Replace(null, mouseBlock, mouseZ); }
            void RegisterChangeCursor() { ErrHand.ASSERT(parent != null); parent.changeCursors.Replace(null, changeCursor, mouseZ); }
            void RegisterLeftDown() { ErrHand.ASSERT(parent != null); parent.leftDowns.Replace(null, leftDown, mouseZ); }
            void RegisterLeftUp() { ErrHand.ASSERT(parent != null); parent.leftUps.Replace(null, leftUp, mouseZ); }
            void RegisterRightDown() { ErrHand.ASSERT(parent != null); parent.rightDowns.Replace(null, rightDown, mouseZ); }
            void RegisterMouseScroll() { ErrHand.ASSERT(parent != null); parent.mouseScrolls.Replace(null, mouseScroll, mouseZ); }
            void RegisterRightUp() { ErrHand.ASSERT(parent != null); parent.rightUps.Replace(null, rightUp, mouseZ); }
            void RegisterKeyMove() { ErrHand.ASSERT(parent != null); parent.keyMoves.Replace(null, keyMove, keyZ); }
            void RegisterKeyDown() { ErrHand.ASSERT(parent != null); parent.keyDowns.Replace(null, keyDown, keyZ); }
            void RegisterChar() { ErrHand.ASSERT(parent != null); parent.charDels.Replace(null, charDel, keyZ); }
            void RegisterRun() { ErrHand.ASSERT(parent != null); parent.runs.Replace(null, run); }
            void RegisterRender() { ErrHand.ASSERT(parent != null); parent.renders.Replace(null, render, mouseZ); }
            void RegisterSave() { ErrHand.ASSERT(parent != null); parent.saves.Replace(null, save); }
            /// <summary>
            /// Each Deregister removes the first entry equal to the stored handler and adds
            /// nothing; the z argument is unused when only removing.
            /// </summary>
            void DeregisterExitRequest() { ErrHand.ASSERT(parent != null); parent.exitRequests.Replace(exitRequest, null); }
            void DeregisterNewFrame() { ErrHand.ASSERT(parent != null); parent.newFrames.Replace(newFrame, null); }
            void DeregisterMouseMove() { ErrHand.ASSERT(parent != null); parent.mouseMoves.Replace(mouseMove, null, mouseZ); }
            void DeregisterMouseBlock() { ErrHand.ASSERT(parent != null); parent.mouseBlocks.Replace(mouseBlock, null, mouseZ); }
            void DeregisterChangeCursor() { ErrHand.ASSERT(parent != null); parent.changeCursors.Replace(changeCursor, null, mouseZ); }
            void DeregisterLeftDown() { ErrHand.ASSERT(parent != null); parent.leftDowns.Replace(leftDown, null, mouseZ); }
            void DeregisterLeftUp() { ErrHand.ASSERT(parent != null); parent.leftUps.Replace(leftUp, null, mouseZ); }
            void DeregisterRightDown() { ErrHand.ASSERT(parent != null); parent.rightDowns.Replace(rightDown, null, mouseZ); }
            void DeregisterRightUp() { ErrHand.ASSERT(parent != null); parent.rightUps.Replace(rightUp, null, mouseZ); }
            void DeregisterMouseScroll() { ErrHand.ASSERT(parent != null); parent.mouseScrolls.Replace(mouseScroll, null, mouseZ); }
            void DeregisterKeyMove() { ErrHand.ASSERT(parent != null); parent.keyMoves.Replace(keyMove, null, keyZ); }
            void DeregisterKeyDown() { ErrHand.ASSERT(parent != null); parent.keyDowns.Replace(keyDown, null, keyZ); }
            void DeregisterChar() { ErrHand.ASSERT(parent != null); parent.charDels.Replace(charDel, null, keyZ); }
            void DeregisterRun() { ErrHand.ASSERT(parent != null); parent.runs.Replace(run, null); }
            void DeregisterRender() { ErrHand.ASSERT(parent != null); parent.renders.Replace(render, null, mouseZ); }
            void DeregisterSave() { ErrHand.ASSERT(parent != null); parent.saves.Replace(save, null); }

            /// <summary>
            /// Each Set swaps the old handler for the new one in the parent's collection and then
            /// stores it; passing null only removes. The old entry is found by delegate equality,
            /// so a method group such as DistributeRun created again later still matches the one
            /// registered.
            /// </summary>
            public void SetExitRequest(ExitRequestDel del) { ErrHand.ASSERT(parent != null); parent.exitRequests.Replace(exitRequest, del); exitRequest = del; }
            public void SetNewFrame(NewFrameDel del) { ErrHand.ASSERT(parent != null); parent.newFrames.Replace(newFrame, del); newFrame = del; }
            public void SetMouseMove(MouseMoveDel del) { ErrHand.ASSERT(parent != null); parent.mouseMoves.Replace(mouseMove, del, mouseZ); mouseMove = del; }
            public void SetMouseBlock(MouseBlockDel del) { ErrHand.ASSERT(parent != null); parent.mouseBlocks.Replace(mouseBlock, del, mouseZ); mouseBlock = del; }
            public void SetChangeCursor(ChangeCursorDel del) { ErrHand.ASSERT(parent != null); parent.changeCursors.Replace(changeCursor, del, mouseZ); changeCursor = del; }
            public void SetLeftDown(LeftDownDel del) { ErrHand.ASSERT(parent != null); parent.leftDowns.Replace(leftDown, del, mouseZ); leftDown = del; }
            public void SetLeftUp(LeftUpDel del) { ErrHand.ASSERT(parent != null); parent.leftUps.Replace(leftUp, del, mouseZ); leftUp = del; }
            public void SetRightDown(RightDownDel del) { ErrHand.ASSERT(parent != null); parent.rightDowns.Replace(rightDown, del, mouseZ); rightDown = del; }
            public void SetRightUp(RightUpDel del) { ErrHand.ASSERT(parent != null); parent.rightUps.Replace(rightUp, del, mouseZ); rightUp = del; }
            public void SetMouseScroll(MouseScrollDel del) { ErrHand.ASSERT(parent != null); parent.mouseScrolls.Replace(mouseScroll, del, mouseZ); mouseScroll = del; }
            public void SetKeyMove(KeyMoveDel del) { ErrHand.ASSERT(parent != null); parent.keyMoves.Replace(keyMove, del, keyZ); keyMove = del; }
            public void SetKeyDown(KeyDownDel del) { ErrHand.ASSERT(parent != null); parent.keyDowns.Replace(keyDown, del, keyZ); keyDown = del; }
            public void SetChar(CharDel del) { ErrHand.ASSERT(parent != null); parent.charDels.Replace(charDel, del, keyZ); charDel = del; }
            public void SetRun(RunDel del) { ErrHand.ASSERT(parent != null); parent.runs.Replace(run, del); run = del; }
            public void SetRender(RenderDel del) { ErrHand.ASSERT(parent != null); parent.renders.Replace(render, del, mouseZ); render = del; }
            public void SetSave(SaveDel del) { ErrHand.ASSERT(parent != null); parent.saves.Replace(save, del); save = del; }

            #endregion
            #region Hierarchical State and Local State
            /// <summary>
            /// Paused is inherited by OR: a hub is paused if it or any ancestor is. An unchanged
            /// value returns early and skips the recursive update.
            /// </summary>
            public void SetPaused(bool arg)
            {
                if (localState.paused == arg)
                    return;
                localState.paused = arg;
                UpdatePaused();
            }

            /// <summary>
            /// Enabled is combined by AND with the parent's Enabled(), which also folds in the
            /// parent's visibility.
            /// </summary>
            public void SetEnabled(bool arg)
            {
                if (localState.enabled == arg)
                    return;
                localState.enabled = arg;
                UpdateEnabled();
            }

            /// <summary>
            /// Visibility feeds into Enabled() at every level, so the enabled flags are recomputed
            /// after visibility. The order matters because UpdateEnabled reads the parent's freshly
            /// updated visible value.
            /// </summary>
            public void SetVisible(bool arg)
            {
                if (localState.visible == arg)
                    return;
                localState.visible = arg;
                UpdateVisible();
                UpdateEnabled();
            }

            /// <summary>
            /// Alpha is multiplied down the tree; exact float equality decides whether anything is
            /// recomputed.
            /// </summary>
            public void SetAlpha(float arg)
            {
                if (localState.alpha == arg)
                    return;
                localState.alpha = arg;
                UpdateAlpha();
            }

            /// <summary>
            /// The local inverse is cached next to the transform so callers need not invert it
            /// themselves; UpdateTransform then rebuilds the combined pair for this hub and its
            /// subtree.
            /// </summary>
            public void SetTransform(NancyTRS arg)
            {
                if (localState.transformTRS == arg)
                    return;
                localState.transformTRS = arg; 
                localState.invTransformTRS = NancyTRS.Inverse(arg);
                UpdateTransform();
            }

            /// <summary>
            /// Unlike the other setters there is no early return, so the same name is
            /// re-registered. The whole subtree is renamed, because children's full names embed
            /// this one.
            /// </summary>
            public void SetName(string arg)
            {
                localState.name = arg.AcroToUpper();
                //registration happens here
                UpdateName();
            }
            #endregion
            #endregion


            #region Naming
            //This sits on top of the Z-Order stuff.
            //But it applies to all Hubs -- all nodes and all leaves.
            //names cannot contain a forward slash

            public delegate void ExitRequestDel();
            public delegate void NewFrameDel();
            public delegate bool MouseMoveDel(ref string hubName);
            public delegate bool MouseBlockDel(ref string hubName);
            public delegate bool ChangeCursorDel(ref string hubName, ref string cursor);
            public delegate bool LeftDownDel(ref string hubName);
            public delegate bool LeftUpDel(ref string hubName);
            public delegate bool RightDownDel(ref string hubName);
            public delegate bool RightUpDel(ref string hubName);
            public delegate bool MouseScrollDel(int delta);
            public delegate bool KeyMoveDel(string hubName);
            public delegate bool KeyDownDel(int key);
            public delegate bool CharDel(int key);
            public delegate void RunDel();
            public delegate void RenderDel();
            public delegate void ReceiveDel(string sender, string action, LuaState luaState);
            public delegate void SaveDel(string name);


            /// <summary>
            /// Unordered handler list. Replace removes the first equal entry directly, and Add
            /// marks the list so that GetList strips any null entries before returning it. GetList
            /// returns the internal list itself, not a copy.
            /// </summary>
            private class NullableDelegates<DelType>
            {

                List<DelType> internalList;
                /// <summary>
                /// True when no null entry can be in the list; Add clears it because its public
                /// form accepts null.
                /// </summary>
                bool isCleaned;

                public NullableDelegates()
                {
                    internalList = new List<DelType>();
                    isCleaned = true;
                }

                public void Add(DelType del)
                {
                    internalList.Add(del);
                    isCleaned = false;
                }

                public List<DelType> GetList()
                {
                    if (!isCleaned)
                        internalList.RemoveAll(a => a == null);
                    isCleaned = true;
                    return internalList;
                }

                /// <summary>
                /// Removes the first entry equal to oldDel, if there is one, then appends newDel if
                /// it is not null. With both null nothing happens. An oldDel that is not present is
                /// ignored and newDel is still added, so passing a handler that is already listed
                /// as newDel leaves two copies.
                /// </summary>
                public void Replace(DelType oldDel, DelType newDel)
                {
                    int a;
                    bool oldIsDirty = true;
                    bool newIsDirty = true;

                    if (oldDel == null)
                        oldIsDirty = false;
                    if (newDel == null)
                        newIsDirty = false;
                    if (oldIsDirty)
                        for (a = 0; a < internalList.Count; a++)
                            if (EqualityComparer<DelType>.Default.Equals(internalList[a], oldDel))
                            {
                                internalList.Remove(internalList[a]);
                                break;
                            }

                    if (newIsDirty)
                        Add(newDel);
                }

            }




            /// <summary>
            /// Handler list ordered by a double key built from z and an add counter. Sorting waits
            /// until GetSortedList, which returns a fresh list of handlers, so registrations that
            /// change while a Distribute loop walks that copy do not alter the walk.
            /// </summary>
            private class SortedDelegates<DelType>
            {
                /// <summary>
                /// Compares keys only. List.Sort is not stable, so equal keys could come out in any
                /// order; the tie counter keeps keys distinct.
                /// </summary>
                private class Comparer : IComparer<KeyValuePair<DelType, double>>
                {
                    int IComparer<KeyValuePair<DelType, double>>.Compare(KeyValuePair<DelType, double> a, KeyValuePair<DelType, double> b)
                    {
                        if (a.Value < b.Value)
                            return -1;
                        else if (a.Value > b.Value)
                            return +1;
                        else
                            return 0;
                    }
                }

                /// <summary>
                /// Counter added to every key in this collection; it only grows. Example with the
                /// counter at 0: adds at z 1, z 1, z 0 give keys 100, 100.000000001 and
                /// 0.000000002, which sort as third, first, second, so mouse dispatch asks second,
                /// first, third.
                /// </summary>
                double tieBreaker;
                List<KeyValuePair<DelType, double>> internalList;
                /// <summary>
                /// False after any add until GetSortedList sorts again.
                /// </summary>
                bool isSorted;

                public SortedDelegates()
                {
                    internalList = new List<KeyValuePair<DelType, double>>();
                    isSorted = true;
                }

                public void Add(DelType del, double order)
                {
                    // The stored key is order*100 plus a counter that grows by 1e-9 on each add, far
                    // below one z step however many adds a session makes. Entries with equal z then
                    // sort by when they were added. Distribute methods walk the list from the end,
                    // so on a tie the later add is asked first.
                    internalList.Add(new KeyValuePair<DelType, double>(del, order * 100.0 + tieBreaker));
                    tieBreaker += 1e-9;
                    isSorted = false;
                }

                public List<DelType> GetSortedList()
                {
                    if (!isSorted)
                    {
                        Comparer comparer = new Comparer();
                        internalList.Sort(comparer);
                        isSorted = true;
                    }
                    List<DelType> returnVal = new List<DelType>();
                    for (int a = 0; a < internalList.Count; a++)
                        returnVal.Add(internalList[a].Key);

                    return returnVal;
                }

                /// <summary>
                /// Moves the first entry for del to a new z by removing it and re-adding it with
                /// key newOrder*100 plus the counter; the counter then grows by the float constant
                /// 0.1. Nothing happens if del is not in the list.
                /// </summary>
                public void Update(DelType del, double newOrder)
                {
                    for (int a = 0; a < internalList.Count; a++)
                        if (EqualityComparer<DelType>.Default.Equals(internalList[a].Key, del))
                        {
                            internalList.Remove(internalList[a]);
                            internalList.Add(new KeyValuePair<DelType, double>(del, newOrder * 100.0 + tieBreaker));
                            tieBreaker += 0.1f;
                            isSorted = false;
                            break;
                        }

                }

                /// <summary>
                /// Same contract as NullableDelegates.Replace; sort is used only as the z of the
                /// entry being added.
                /// </summary>
                public void Replace(DelType oldDel, DelType newDel, double sort)
                {
                    int a;
                    bool oldIsDirty = true;
                    bool newIsDirty = true;

                    if (oldDel == null)
                        oldIsDirty = false;
                    if (newDel == null)
                        newIsDirty = false;
                    if (oldIsDirty)
                        for (a = 0; a < internalList.Count; a++)
                            if (EqualityComparer<DelType>.Default.Equals(internalList[a].Key, oldDel))
                            {
                                internalList.Remove(internalList[a]);
                                break;
                            }

                    if (newIsDirty)
                        Add(newDel, sort);
                }


            }


            /// <summary>
            /// Highest unique-alias index handed out so far, shared by every hub.
            /// </summary>
            private static int allocatedAliasIdxs = 0;
            /// <summary>
            /// Indexes from destroyed hubs, reused last-in first-out before a new index is
            /// allocated.
            /// </summary>
            private static List<int> recycledAliasIdxs = new List<int>();
            /// <summary>
            /// Hash of the full name registered in idHash, or 0 when none is registered.
            /// </summary>
            private int id;
            private int uniqueAliasIdx;
            private string uniqueAlias;
            /// <summary>
            /// Counter for the generated local names of this hub's children; it only grows, so a
            /// generated name is not handed out twice under one parent.
            /// </summary>
            private int uniqueChildIdx;
            /// <summary>
            /// Maps the hash of every full name and alias to its hub, shared by all hubs. Lookups
            /// go through string.GetHashCode, so two strings with the same hash count as one name.
            /// </summary>
            private static Dictionary<int, CHub> idHash = new Dictionary<int, CHub>();


            /// <summary>
            /// Hashes of the aliases this hub owns, including its unique alias.
            /// </summary>
            List<int> aliases = new List<int>();

            #region static call
            /// <summary>
            /// A single Lua state shared by all hubs for passing action arguments. GetEmptyLuaState
            /// creates it on first use, and ForEventManager_Unload closes it.
            /// </summary>
            private static LuaState scratchState;
            #endregion

            /// <summary>
            /// A name is taken when its hash is already in idHash; the assert checks that a hit
            /// belongs to the same name. A hash of 0 also counts as taken, because id 0 is reserved
            /// to mean no name is registered.
            /// </summary>
            bool NameIsTaken(string suggestedName)
            {
                int id = suggestedName.GetHashCode();
                bool isTaken = idHash.ContainsKey(id);
                ErrHand.ASSERT(!isTaken || (isTaken && (idHash[id].Name() == suggestedName)));
                return isTaken || (id == 0);
            }

            /// <summary>
            /// A local name or alias must be non-empty and contain no '/', since '/' separates the
            /// levels of a full name.
            /// </summary>
            bool LocalNameIsAcceptable(string localName)
            {
                return (localName.IndexOf('/') == -1) && (localName.Length > 0);
            }

            /// <summary>
            /// Bumps the parent's counter and formats it as six digits; for example, the seventh
            /// call under one parent gives "000007". A parent is required.
            /// </summary>
            string UniqueLocalName()
            {
                ErrHand.ASSERT(parent != null);
                parent.uniqueChildIdx++;
                return parent.uniqueChildIdx.ToString("000000");
            }

            /// <summary>
            /// Adds an extra name for this hub to idHash under its hash, in the case it is given.
            /// Fails without changing anything if the alias is empty, contains '/', or its hash is
            /// already used by any full name or alias.
            /// </summary>
            public bool RegisterAlias(string alias)
            {
                if (!LocalNameIsAcceptable(alias))
                    return false;
                int id = alias.GetHashCode();
                if (idHash.ContainsKey(id))
                    return false;

                aliases.Add(id);
                idHash.Add(id, this);
                return true;
            }

            /// <summary>
            /// Only removes aliases this hub owns, so a name belonging to another hub is left
            /// alone.
            /// </summary>
            public void DeregisterAlias(string alias)
            {
                int id = alias.GetHashCode();
                if (aliases.Contains(id))
                {
                    DeregisterID(id);
                    aliases.Remove(id);
                }
            }

            private void DeregisterID(int id)
            {
                idHash.Remove(id);
            }


            /// <summary>
            /// Takes the most recently freed index if there is one, otherwise a new one. For
            /// example, with hubs 1 to 3 allocated and hub 2 destroyed, the next hub gets
            /// "Hub000002" and the one after that gets "Hub000004".
            /// </summary>
            void RegisterUniqueAlias()
            {
                if (recycledAliasIdxs.Count == 0)
                {
                    allocatedAliasIdxs++; 
                    uniqueAliasIdx = allocatedAliasIdxs;
                }
                else
                {
                    uniqueAliasIdx = recycledAliasIdxs[recycledAliasIdxs.Count - 1];
                    recycledAliasIdxs.RemoveAt(recycledAliasIdxs.Count - 1);
                }
                uniqueAlias = "Hub" + uniqueAliasIdx.ToString("000000");
                //should not fail
                if (!RegisterAlias(uniqueAlias))
                    Systems.Lever.Log.Error("Hub::RegisterUniqueAlias", "Internal error: '" + uniqueAlias + "' already taken");
            }
            /// <summary>
            /// Puts the index back for reuse; ManualDestructor is its only caller here.
            /// </summary>
            void DeregisterUniqueAlias()
            {
                DeregisterAlias(uniqueAlias);
                recycledAliasIdxs.Add(uniqueAliasIdx);
            }

            /// <summary>
            /// The full name is the parent's full name, then '/', then the local name. A root is
            /// never named here and keeps an empty full name, so the child "FOO" of the root "ALL"
            /// becomes "/FOO". If that name is taken,
            /// or the local name is empty or unacceptable, the per-parent counter supplies names
            /// until one is free.
            /// </summary>
            void UpdateName()
            {
                // The old full name is dropped first so that this hub's own earlier name does not
                // count as taken.
                if (id != 0)
                {
                    DeregisterID(id);
                    id = 0;
                }

                string suggestedLocalName;
                if ((localState.name == string.Empty) || !LocalNameIsAcceptable(localState.name))
                    suggestedLocalName = UniqueLocalName();
                else
                    suggestedLocalName = localState.name;
                string parentName;
                if (parent != null)
                    parentName = parent.Name();
                else
                    parentName = string.Empty;
                // Each taken name moves on to the next counter name until a hash is free. For
                // example, if "/FOO/BAR" is taken and the parent's counter is at 0, "/FOO/000001"
                // is tried next.
                while (true)
                {
                    ErrHand.ASSERT(suggestedLocalName == suggestedLocalName.AcroToUpper());
                    ErrHand.ASSERT(LocalNameIsAcceptable(suggestedLocalName));
                    string suggestedName = string.Empty + parentName + "/" + suggestedLocalName;
                    if (!NameIsTaken(suggestedName))
                    {
                        // The chosen local name replaces the requested one, so LocalName() reports
                        // the name actually used.
                        localState.name = suggestedLocalName;
                        state.name = suggestedName;
                        id = state.name.GetHashCode();
                        idHash[id] = this;
                        break;
                    }
                    else
                        suggestedLocalName = UniqueLocalName();
                }
                // Children's full names embed this one, so each child is renamed in turn, which
                // may also move a child to a counter name.
                for (int a = 0; a < children.Count; a++)
                    children[a].UpdateName();
            }
            #endregion


                                #region State management
            /// <summary>
            /// Each Update method recomputes this hub's combined value from its local value and the
            /// parent's combined value, then recurses so the whole subtree follows. Updates must
            /// run top-down, because a child computed before its parent would read a stale value.
            /// </summary>
            void UpdatePaused()
            {
                state.paused = LocalPaused() || ((parent != null) ? parent.Paused() : false);
                for (int a = 0; a < children.Count; a++)
                    children[a].UpdatePaused();
            }

            void UpdateEnabled()
            {
                state.enabled = LocalEnabled() && ((parent != null) ? parent.Enabled() : true);
                for (int a = 0; a < children.Count; a++)
                    children[a].UpdateEnabled();
            }

            void UpdateVisible()
            {
                state.visible = LocalVisible() && ((parent != null) ? parent.Visible() : true);
                for (int a = 0; a < children.Count; a++)
                    children[a].UpdateVisible();
            }

            /// <summary>
            /// Example: a local alpha of 0.5 under a parent whose combined alpha is 0.8 gives 0.4.
            /// </summary>
            void UpdateAlpha()
            {
                state.alpha = LocalAlpha() * ((parent != null) ? parent.Alpha() : 1.0f);
                for (int a = 0; a < children.Count; a++)
                    children[a].UpdateAlpha();
            }

            /// <summary>
            /// The local transform sits on the left of the parent's combined transform, and the
            /// combined inverse is recomputed from the product at each level.
            /// </summary>
            void UpdateTransform()
            {
                state.transformTRS = LocalTransform() * ((parent != null) ? parent.Transform() : NancyTRS.identity);
                state.invTransformTRS = NancyTRS.Inverse(state.transformTRS);
                for (int a = 0; a < children.Count; a++)
                    children[a].UpdateTransform();
            }
            #endregion



            #region Scratch space, one per system

            #region Hook for GC
            /// <summary>
            /// The scratch state runs with its collector stopped; this restarts it for one full
            /// collection and then stops it again, so garbage is collected only when this is
            /// called. Nothing happens before the state exists.
            /// </summary>
            public static void LuaGC()
            {
                if (scratchState == null)
                    return;
                KeraLua.Lua.LuaGC(scratchState, (int)(GCOptions.LUA_GCRESTART), 0);
                KeraLua.Lua.LuaGC(scratchState, (int)(GCOptions.LUA_GCCOLLECT), 0);
                KeraLua.Lua.LuaGC(scratchState, (int)(GCOptions.LUA_GCSTOP), 0);
            }
            #endregion



            public static void ForEventManager_Maintenance()
            {
            }


            #region Ouster / Quitter, only once

            /// <summary>
            /// Closes the scratch state and clears the reference so that the next GetEmptyLuaState
            /// creates a fresh one.
            /// </summary>
            public static void ForEventManager_Unload()
            {
                if (scratchState == null)
                    return;
                KeraLua.Lua.LuaClose(scratchState);
                scratchState = null;
            }



            #endregion

            /// <summary>
            /// Creates the scratch state on first use, with its collector stopped and the global
            /// API installed. On every call it empties the stack, so the caller starts with no
            /// leftover values.
            /// </summary>
            public static LuaState GetEmptyLuaState()
            {
                if (scratchState == null)
                {
                    scratchState = Lua.State.Create();
                    KeraLua.Lua.LuaGC(scratchState, (int)(GCOptions.LUA_GCSTOP), 0);
                    GlobalAPI.Init(scratchState);
                }
                //removes garbage
                KeraLua.Lua.LuaSetTop(scratchState, 0);
                return scratchState;
            }

            #endregion



            #region Communication between Hubs

            /// <summary>
            /// Handler for actions sent to this hub by name; SetReceive replaces it.
            /// </summary>
            private ReceiveDel receive;

            public void SetReceive(ReceiveDel del)
            {
                receive = del;
            }


            /// <summary>
            /// Sends with no arguments on the shared scratch state that GetEmptyLuaState creates,
            /// clearing its stack before and, when delivered, after. On failure the stack is left
            /// as it is.
            /// </summary>
            public bool TrySend(string recipient, string action)
            {
                KeraLua.Lua.LuaSetTop(scratchState, 0);
                if (TrySend(recipient, action, scratchState))
                {
                    KeraLua.Lua.LuaSetTop(scratchState, 0);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// The sender is reported as this hub's full name.
            /// </summary>
            public bool TrySend(string recipient, string action, LuaState luaState)
            {
                return TrySendAs(state.name, recipient, action, luaState);
            }

            public bool TrySendAsAlias(string alias, string recipient, string action)
            {
                KeraLua.Lua.LuaSetTop(scratchState, 0);
                if (TrySendAsAlias(alias, recipient, action, scratchState))
                {
                    KeraLua.Lua.LuaSetTop(scratchState, 0);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Sending as an alias works only for aliases this hub owns; otherwise nothing is sent
            /// and false is returned.
            /// </summary>
            public bool TrySendAsAlias(string alias, string recipient, string action, LuaState luaState)
            {
                if (!aliases.Contains(alias.GetHashCode()))
                    return false;
                return TrySendAs(alias, recipient, action, luaState);
            }

            /// <summary>
            /// Looks the recipient up by hash, then retries once with an upper-cased form, so an
            /// alias stored in mixed case, such as "Hub000002", is found only when spelled exactly.
            /// Returns false when no hub has the name or the hub has no receiver. The receiver runs
            /// synchronously and may push replies onto luaState.
            /// </summary>
            private bool TrySendAs(string name, string recipient, string action, LuaState luaState)
            {
                // Hub names and stream aliases are stored upper-cased; "Tooltip" finds "TOOLTIP".
                if (!idHash.ContainsKey(recipient.GetHashCode()))
                    recipient = recipient.AcroToUpper();
                if (!idHash.ContainsKey(recipient.GetHashCode()))
                    return false;
                CHub hub = idHash[recipient.GetHashCode()];
                if ((hub == null) || (hub.receive == null))
                    return false;

                hub.receive(name, action, luaState);
                return true;
            }

            #endregion


            #region Rock and Roll destinations and sources

            /// <summary>
            /// Children's handlers, filled by the children's Register and Set methods and read by
            /// this hub's Distribute methods.
            /// </summary>
            private NullableDelegates<ExitRequestDel> exitRequests = new NullableDelegates<ExitRequestDel>();
            private NullableDelegates<NewFrameDel> newFrames = new NullableDelegates<NewFrameDel>();
            private SortedDelegates<MouseMoveDel> mouseMoves = new SortedDelegates<MouseMoveDel>();
            private SortedDelegates<MouseBlockDel> mouseBlocks = new SortedDelegates<MouseBlockDel>();
            private SortedDelegates<ChangeCursorDel> changeCursors = new SortedDelegates<ChangeCursorDel>();
            private SortedDelegates<LeftDownDel> leftDowns = new SortedDelegates<LeftDownDel>();
            private SortedDelegates<LeftUpDel> leftUps = new SortedDelegates<LeftUpDel>();
            private SortedDelegates<RightDownDel> rightDowns = new SortedDelegates<RightDownDel>();
            private SortedDelegates<RightUpDel> rightUps = new SortedDelegates<RightUpDel>();
            private SortedDelegates<MouseScrollDel> mouseScrolls = new SortedDelegates<MouseScrollDel>();
            private SortedDelegates<KeyMoveDel> keyMoves = new SortedDelegates<KeyMoveDel>();
            private SortedDelegates<KeyDownDel> keyDowns = new SortedDelegates<KeyDownDel>();
            private SortedDelegates<CharDel> charDels = new SortedDelegates<CharDel>();
            private NullableDelegates<RunDel> runs = new NullableDelegates<RunDel>();
            private SortedDelegates<RenderDel> renders = new SortedDelegates<RenderDel>();
            private NullableDelegates<SaveDel> saves = new NullableDelegates<SaveDel>();


    


            private List<KeyValuePair<MouseMoveDel, double>> mouseMoves_hack = new List<KeyValuePair<MouseMoveDel, double>>();
            private List<KeyValuePair<MouseBlockDel, double>> mouseBlocks_hack = new List<KeyValuePair<MouseBlockDel, double>>();
            private List<KeyValuePair<ChangeCursorDel, double>> changeCursors_hack = new List<KeyValuePair<ChangeCursorDel, double>>();
            private List<KeyValuePair<LeftDownDel, double>> leftDowns_hack = new List<KeyValuePair<LeftDownDel, double>>();
            private List<KeyValuePair<LeftUpDel, double>> leftUps_hack = new List<KeyValuePair<LeftUpDel, double>>();
            private List<KeyValuePair<RightDownDel, double>> rightDowns_hack = new List<KeyValuePair<RightDownDel, double>>();
            private List<KeyValuePair<RightUpDel, double>> rightUps_hack = new List<KeyValuePair<RightUpDel, double>>();
            private List<KeyValuePair<MouseScrollDel, double>> mouseScrolls_hack = new List<KeyValuePair<MouseScrollDel, double>>();
            private List<KeyValuePair<KeyMoveDel, double>> keyMoves_hack = new List<KeyValuePair<KeyMoveDel, double>>();
            private List<KeyValuePair<KeyDownDel, double>> keyDowns_hack = new List<KeyValuePair<KeyDownDel, double>>();
            private List<KeyValuePair<CharDel, double>> charDels_hack = new List<KeyValuePair<CharDel, double>>();
            private List<KeyValuePair<RenderDel, double>> renders_hack = new List<KeyValuePair<RenderDel, double>>();



            /// <summary>
            /// Calls every child's handler in registration order, skipping null entries, while
            /// walking the live internal list.
            /// </summary>
            public void DistributeExitRequest()
            {
                var list = exitRequests.GetList();
                foreach (var x in list)
                    if (x != null)
                        x();
            }

            /// <summary>
            /// The list is copied before any call, so a handler that adds or removes new-frame
            /// handlers does not change the list being walked.
            /// </summary>
            public void DistributeNewFrame()
            {
                var registered = newFrames.GetList();
                List<NewFrameDel> list = new List<NewFrameDel>();
                foreach (var handler in registered)
                    list.Add(handler);
                foreach (var x in list)
                    if (x != null)
                        x();

            
            }

            /// <summary>
            /// Asks children from the highest z down and stops at the first one that returns true;
            /// the key, scroll and button methods below work the same way. hubName is passed by ref
            /// so the claiming hub can report its name back up the tree. Returns false when no
            /// child claims the event.
            /// </summary>
            public bool DistributeMouseMove(ref string hubName)
            {
                var list = mouseMoves.GetSortedList();
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var x = list[i];
                    if (x == null)
                        continue;
                    if (x(ref hubName))
                        return true;
                }
                return false;
            }
            public bool DistributeMouseBlock(ref string hubName)
            {
                var list = mouseBlocks.GetSortedList();
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var x = list[i];
                    if (x == null)
                        continue;
                    if (x(ref hubName))
                        return true;
                }
                return false;
            }
            /// <summary>
            /// The first claiming child may also overwrite cursor through the second ref argument,
            /// and the caller then uses that value.
            /// </summary>
            public bool DistributeChangeCursor(ref string hubName, ref string cursor)
            {
                var list = changeCursors.GetSortedList();
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var x = list[i];
                    if (x == null)
                        continue;
                    if (x(ref hubName, ref cursor))
                        return true;
                }
                return false;
            }
            public bool DistributeLeftDown(ref string hubName)
            {
                var list = leftDowns.GetSortedList();
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var x = list[i];
                    if (x == null)
                        continue;
                    if (x(ref hubName))
                        return true;
                }
                return false;
            }
            public bool DistributeLeftUp(ref string hubName)
            {
                var list = leftUps.GetSortedList();
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var x = list[i];
                    if (x == null)
                        continue;
                    if (x(ref hubName))
                        return true;
                }
                return false;
            }
            public bool DistributeRightDown(ref string hubName)
            {
                var list = rightDowns.GetSortedList();
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var x = list[i];
                    if (x == null)
                        continue;
                    if (x(ref hubName))
                        return true;
                }
                return false;
            }
            public bool DistributeRightUp(ref string hubName)
            {
                var list = rightUps.GetSortedList();
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var x = list[i];
                    if (x == null)
                        continue;
                    if (x(ref hubName))
                        return true;
                }
                return false;
            }
            /// <summary>
            /// Scroll, key-move, key-down and char events pass plain values down and also stop at
            /// the first child that returns true.
            /// </summary>
            public bool DistributeMouseScroll(int delta)
            {
                var list = mouseScrolls.GetSortedList();
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var x = list[i];
                    if (x == null)
                        continue;
                    if (x(delta))
                        return true;
                }
                return false;
            }
            public bool DistributeKeyMove(string hubName)
            {
                var list = keyMoves.GetSortedList();
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var x = list[i];
                    if (x == null)
                        continue;
                    if (x(hubName))
                        return true;
                }
                return false;
            }
            public bool DistributeKeyDown(int key)
            {
                var list = keyDowns.GetSortedList();
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var x = list[i];
                    if (x == null)
                        continue;
                    if (x(key))
                        return true;
                }
                return false;
            }
            public bool DistributeChar(int key)
            {
                var list = charDels.GetSortedList();
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var x = list[i];
                    if (x == null)
                        continue;
                    if (x(key))
                        return true;
                }
                return false;
            }
            /// <summary>
            /// Copies the list like DistributeNewFrame, so handlers may change registrations during
            /// the run.
            /// </summary>
            public void DistributeRun()
            {
                List<RunDel> list = new List<RunDel>(runs.GetList());
                foreach (var x in list)
                    if (x != null)
                        x();
            }
            /// <summary>
            /// Every child renders, lowest z first, so higher-z children draw after lower ones;
            /// render handlers return nothing, so no child can stop the walk.
            /// </summary>
            public void DistributeRender()
            {
                var list = renders.GetSortedList();
                foreach (var x in list)
                    if (x != null)
                        x();
            }

            /// <summary>
            /// Passes the save name to every child in registration order.
            /// </summary>
            public void DistributeSave(string name)
            {
                var list = saves.GetList();
                foreach (var x in list)
                    if (x != null)
                        x(name);

            }

            #endregion



        };



        /// <summary>
        /// Turns controller callbacks into hub events once per tick. Button callbacks only set
        /// static latches; OnTick's Raise methods consume those latches and dispatch through
        /// mainHub, tracking the hovered and focused hubs by full name. The three nested facades
        /// share the manager they are built with.
        /// </summary>
        public class CManager
        {

            #region Read
            public class CForController
            {
                private Event.CManager parent;
                public CForController(Event.CManager parent)
                {
                    this.parent = parent;
                }

                /// <summary>
                /// Stores the point only; hubs read it through MousePt during the next tick's mouse
                /// dispatch.
                /// </summary>
                public void OnMouseMove(NancyVector pt) { Event.CManager.mousePt = pt; }

                /// <summary>
                /// Latches a press that RaiseLeftDown consumes on the next unpaused tick, so
                /// several presses between ticks collapse into one.
                /// </summary>
                public void OnLeftMouseDown() { leftDowned = true; }
                /// <summary>
                /// A double press sets its own latch, which RaiseLeftDown reads only when a press
                /// latch is also set.
                /// </summary>
                public void OnLeftMouseDoubleDown() { leftDoubled = true; }

                public void OnLeftMouseUp() { leftUpped = true; }

                public void OnRightMouseDown() { rightDowned = true; }
                public void OnRightMouseDoubleDown() { rightDoubled = true; }

                public void OnRightMouseUp() { rightUpped = true; }

                public void OnMouseScroll(int delta) { }

                public void OnKeyDown(int key) { }
                public void OnKeyUp(int key) { }
                public void OnChar(int key) { }


                public bool HasFocus() { return true; }
                public void OnLostFocus() { }
                public void OnGainedFocus() { }
                public void OnLostMouseFocus() { }
                public void OnGainedMouseFocus() { }
                /// <summary>
                /// The root's local name is normalized, so "All" is stored as "ALL"; as a root it
                /// keeps an empty full name.
                /// </summary>
                public void OnDriverLoad()
                {
                    Event.CManager.mainHub = CHub.CreateRoot("All");
                    ErrHand.ASSERT(Event.CManager.mainHub.LocalName() == "ALL");

                    // The root is handed to the scene and cursor systems under indices 0 and 1;
                    // OnDriverUnload removes it from both.
                    Systems.Lever.Scene.Manager.ForEventManager.Add(0, Event.CManager.mainHub);
                    Systems.Lever.Cursor.ForEventManager.Add(1, Event.CManager.mainHub);
                }
                /// <summary>
                /// Detaches the root from both systems and closes the scratch Lua state; the root
                /// hub reference is just dropped.
                /// </summary>
                public void OnDriverUnload()
                {
                    Systems.Lever.Scene.Manager.ForEventManager.Remove();
                    Systems.Lever.Cursor.ForEventManager.Remove();
                    Event.CManager.mainHub = null;
                    CHub.ForEventManager_Unload();
                }
                public void OnExitRequest() { }

                /// <summary>
                /// Only closes the scratch Lua state; hubs, focus names and input latches are left
                /// as they are.
                /// </summary>
                public void Clear()
                {
                    Event.CHub.ForEventManager_Unload();
                }

                /// <summary>
                /// Resets every latch, held button, focus and hover name, the drag flag and the
                /// frame count, so a load starts with no pending input or drag.
                /// </summary>
                public void Load()
                {
                    Event.CManager.leftDowned = false;
                    Event.CManager.leftUpped = false;
                    Event.CManager.leftDoubled = false;
                    Event.CManager.rightDowned = false;
                    Event.CManager.rightUpped = false;
                    Event.CManager.rightDoubled = false;
                    Event.CManager.frame = 0;
                    Event.CManager.leftDown = false;
                    Event.CManager.leftDouble = false;
                    Event.CManager.rightDown = false;
                    Event.CManager.rightDouble = false;
                    parent.mouseOverHub = string.Empty;
                    parent.mouseFocusHub = string.Empty;
                    parent.keyFocusHub = string.Empty;
                    Event.CManager.dragActive = false;
                }



                /// <summary>
                /// Runs one tick. When the game is paused externally, time, input, new-frame and
                /// run events are skipped, but scene maintenance and render still run. The order is
                /// fixed: new frame before input, mouse move before button presses so the hover
                /// name is current, presses before cursor and releases, and run after all input.
                /// </summary>
                public void OnTick(bool gameIsPausedFromIAP=false)
                {
                    if (!gameIsPausedFromIAP)
                    {
                        parent.UpdateWindowTransform();
                        parent.UpdateTime();
                        parent.UpdateFrame();
                        parent.RaiseExitRequested();
                        parent.RaiseNewFrame();
                        parent.RaiseMouseMove();
                        parent.RaiseMouseBlock();
                        parent.RaiseLeftDown();
                        parent.RaiseRightDown();
                        parent.RaiseChangeCursor();
                        parent.RaiseLeftUp();
                        parent.RaiseRightUp();
                        parent.RaiseMouseScroll();
                        parent.RaiseKeyMove();
                        parent.RaiseKeyDown();
                        parent.RaiseKeyUp();
                        parent.RaiseChar();
                        parent.RaiseRun();
                    }
                    Systems.Lever.Scene.Manager.ForEventManager.Maintenance();
                    parent.RaiseRender();
                }
            }

            public class CForHotspotHub
            {
                private Event.CManager parent;
                public CForHotspotHub(Event.CManager parent)
                {
                    this.parent = parent;
                }

                /// <summary>
                /// Clears hover only when hubName is the hovered hub, sending it MouseLeave first;
                /// any other name is ignored.
                /// </summary>
                public void ClearMouseOver(string hubName)
                {
                    if (parent.mouseOverHub == hubName)
                    {
                        Event.CManager.mainHub.TrySend(parent.mouseOverHub, "MouseLeave");
                        parent.mouseOverHub = string.Empty;
                    }
                }
                /// <summary>
                /// Clears mouse focus only when hubName holds it, sending LoseMouseFocus and ending
                /// any drag.
                /// </summary>
                public void ClearMouseFocus(string hubName)
                {
                    if (parent.mouseFocusHub == hubName)
                    {
                        Event.CManager.mainHub.TrySend(parent.mouseFocusHub, "LoseMouseFocus");
                        parent.mouseFocusHub = string.Empty;
                        Event.CManager.dragActive = false;
                    }
                }
            }

            public class CForGame
            {
                private Event.CManager parent;
                public CForGame(Event.CManager parent)
                {
                    this.parent = parent;
                }

                /// <summary>
                /// Sends the save name to every hub the root's save list reaches.
                /// </summary>
                public void Save(string name)
                {
                    Event.CManager.mainHub.DistributeSave(name);
                }
            }



            #endregion

            #region Format and Write to the GUI
            /// <summary>
            /// Full names of the hub under the pointer, the hub that took the last claimed press,
            /// and the key-focus hub; an empty string means none.
            /// </summary>
            private string mouseOverHub;
            private string mouseFocusHub;
            private string keyFocusHub;


            /// <summary>
            /// The old focus hub gets LoseMouseFocus before the new one gets GainMouseFocus;
            /// setting the same name does nothing.
            /// </summary>
            private void SetMouseFocus(string newHub)
            {
                if (mouseFocusHub == newHub)
                    return;
                if (mouseFocusHub != string.Empty)
                    mainHub.TrySend(mouseFocusHub, "LoseMouseFocus");
                if (newHub != string.Empty)
                    mainHub.TrySend(newHub, "GainMouseFocus");
                mouseFocusHub = newHub;
            }
            private void SetKeyFocus(string newHub)
            {
            }

            private void UpdateTime()
            {
                // Forwards the external frame delta to the game system once per unpaused tick.
                Systems.Lever.Game.ForEventManager.UpdateTime(ExternalInterface.GetDeltaTime());
            }
            public static float ElapsedTime()
            {
                return ExternalInterface.GetDeltaTime();
            }
            public int Frame()
            {
                return frame;
            }

            private void UpdateWindowTransform()
            {

            }
            private void UpdateFrame()
            {
                // Counts unpaused ticks only.
                frame++;
            }
            private void UpdateFocus()
            {

            }

            private void RaiseExitRequested()
            {
            }

            private void RaiseNewFrame()
            {
                CManager.mainHub.DistributeNewFrame();
            }

            /// <summary>
            /// Asks the tree which hub is under the pointer. On a change, the old hub gets
            /// MouseLeave and DragLeave and the new hub gets MouseOver and DragEnter; drag messages
            /// carry the focus hub's name as a Lua string. If a hub holds focus, it is then asked
            /// IsEnabled. mouseOverHub is updated last, so every message above sees the previous
            /// value.
            /// </summary>
            private void RaiseMouseMove()
            {
                string hubName = string.Empty;
                mainHub.DistributeMouseMove(ref hubName);
                bool hubChanged = hubName != mouseOverHub;
                if (hubChanged)
                {
                    // Hover changing while a hub holds focus marks a drag, so a later claimed
                    // release sends DragDrop.
                    if (mouseFocusHub != string.Empty)
                        dragActive = true;
                }

                if (hubChanged)
                {
                    if (mouseOverHub != string.Empty)
                    {
                        mainHub.TrySend(mouseOverHub, "MouseLeave");
                        if (mouseFocusHub != string.Empty)
                        {
                            LuaState l = CHub.GetEmptyLuaState();
                            KeraLua.Lua.LuaPushString(l, mouseFocusHub);
                            mainHub.TrySend(mouseOverHub, "DragLeave", l);
                            KeraLua.Lua.LuaSetTop(l, 0);
                        }
                    }
                }

                if (hubChanged)
                {
                    if (hubName != string.Empty)
                    {
                        mainHub.TrySend(hubName, "MouseOver");
                        if (mouseFocusHub != string.Empty)
                        {
                            LuaState l = CHub.GetEmptyLuaState();
                            KeraLua.Lua.LuaPushString(l, mouseFocusHub);
                            mainHub.TrySend(hubName, "DragEnter", l);
                            KeraLua.Lua.LuaSetTop(l, 0);
                        }
                    }
                }


                if (mouseFocusHub != string.Empty)//check here not in InputMgr
                {
                    LuaState l = CHub.GetEmptyLuaState();
                    // The receiver is expected to push exactly one value. A hub without a receiver
                    // pushes nothing and counts as disabled.
                    bool wasSent = mainHub.TrySend(mouseFocusHub, "IsEnabled", l);
                    ErrHand.ASSERT((wasSent && KeraLua.Lua.LuaGetTop(l) == 1) || (!wasSent && KeraLua.Lua.LuaGetTop(l) == 0));
                    // LuaToBoolean is nonzero for any value other than false or nil, so any such
                    // reply keeps focus.
                    bool isMouseFocusEnabled = (wasSent) && (KeraLua.Lua.LuaToBoolean(l, 1) != 0);
                    KeraLua.Lua.LuaSetTop(l, 0);

                    if (!isMouseFocusEnabled)
                    {
                        if (hubName != string.Empty)
                        {
                            // The hub under the pointer is told the drag has left it before focus
                            // is cleared.
                            KeraLua.Lua.LuaPushString(l, mouseFocusHub);
                            mainHub.TrySend(hubName, "DragLeave", l);
                            KeraLua.Lua.LuaSetTop(l, 0);
                        }
                        SetMouseFocus(string.Empty);
                    }
                }


                mouseOverHub = hubName;
            }

            private void RaiseMouseBlock()
            {
            }

            /// <summary>
            /// The cursor starts as the default, and a claiming hub may overwrite it through the
            /// ref. If no hub claims, the default is set again, so a custom cursor lasts only while
            /// some hub claims it each tick.
            /// </summary>
            private void RaiseChangeCursor()
            {
                string hubName = string.Empty;
                string cursor = Systems.Lever.Cursor.ForEventManager.DefaultCursor();
                if (mainHub.DistributeChangeCursor(ref hubName, ref cursor))
                    Systems.Lever.Cursor.ForEventManager.SetCurrent(cursor);
                else
                    Systems.Lever.Cursor.ForEventManager.SetCurrent(Systems.Lever.Cursor.ForEventManager.DefaultCursor());
            }

            /// <summary>
            /// Moves the press latch into the held state and copies the double latch into
            /// leftDouble for the length of this dispatch only. The hub that claims the press
            /// becomes mouse focus; if none claims, focus stays as it was.
            /// </summary>
            private void RaiseLeftDown()
            {
                if (leftDowned)
                {
                    leftDowned = false;
                    leftDown = true;
                    leftDouble = leftDoubled;
                    leftDoubled = false;
                    string hubName = string.Empty;
                    if (mainHub.DistributeLeftDown(ref hubName))
                        SetMouseFocus(hubName);
                    //reset all we set ourselves (we do not wait for a "new frame")
                    leftDouble = false;
                }
            }

            /// <summary>
            /// On release, if some hub claims it, focus is cleared, and if a drag was active the
            /// hovered hub gets DragDrop with the former focus name. dragActive is cleared whether
            /// or not the release was claimed.
            /// </summary>
            private void RaiseLeftUp()
            {
                if (leftUpped)
                {
                    leftUpped = false;
                    leftDown = false;
                    string hubName = string.Empty;
                    if (mainHub.DistributeLeftUp(ref hubName))
                    {
                        // The focus name is saved before clearing, because the drop message names
                        // the hub the drag started from.
                        string oldMouseFocusHub = mouseFocusHub;
                        SetMouseFocus(string.Empty);
                        if ((oldMouseFocusHub != string.Empty) && dragActive)
                        {
                            LuaState l = CHub.GetEmptyLuaState();
                            KeraLua.Lua.LuaPushString(l, oldMouseFocusHub);
                            // The drop goes to the hub recorded as hovered during this tick's
                            // mouse move.
                            mainHub.TrySend(mouseOverHub, "DragDrop", l);
                            KeraLua.Lua.LuaSetTop(l, 0);
                        }
                    }
                    dragActive = false;
                }
            }

            /// <summary>
            /// Same as RaiseLeftDown for the right button; a claimed right press also takes mouse
            /// focus.
            /// </summary>
            private void RaiseRightDown()
            {
                if (rightDowned)
                {
                    rightDowned = false;
                    rightDown = true;
                    rightDouble = rightDoubled;
                    rightDoubled = false;
                    string hubName = string.Empty;
                    if (mainHub.DistributeRightDown(ref hubName))
                        SetMouseFocus(hubName);
                    //reset all we set ourselves (we do not wait for a "new frame")
                    rightDouble = false;
                }
            }

            /// <summary>
            /// Mirrors RaiseLeftUp, so a release of either button ends a drag.
            /// </summary>
            private void RaiseRightUp()
            {
                if (rightUpped)
                {
                    rightUpped = false;
                    rightDown = false;
                    string hubName = string.Empty;
                    if (mainHub.DistributeRightUp(ref hubName))
                    {
                        string oldMouseFocusHub = mouseFocusHub;
                        SetMouseFocus(string.Empty);
                        if ((oldMouseFocusHub != string.Empty) && dragActive)
                        {
                            LuaState l = CHub.GetEmptyLuaState();
                            KeraLua.Lua.LuaPushString(l, oldMouseFocusHub);
                            mainHub.TrySend(mouseOverHub, "DragDrop", l);
                            KeraLua.Lua.LuaSetTop(l, 0);
                        }
                    }
                    dragActive = false;
                }
            }

            private void RaiseMouseScroll()
            {
            }

            private void RaiseKeyMove()
            {
            }

            private void RaiseKeyDown()
            {
            }

            private void RaiseKeyUp()
            {
            }
            private void RaiseChar()
            {
            }
            private void RaiseRun()
            {
                mainHub.DistributeRun();
            }

            /// <summary>
            /// Renders through the root on every tick, paused or not.
            /// </summary>
            private void RaiseRender()
            {
                mainHub.DistributeRender();
            }

            private void CorrectOverdraw()
            {
            }




            #region State
            /// <summary>
            /// Latches set by controller callbacks and cleared when the tick consumes them; they
            /// are static, so every manager shares them.
            /// </summary>
            private static bool leftDowned = false;
            private static bool leftUpped = false;
            private static bool leftDoubled = false;
            private static bool rightDowned = false;
            private static bool rightUpped = false;
            private static bool rightDoubled = false;
            /// <summary>
            /// Number of unpaused ticks since Load.
            /// </summary>
            private static int frame = 0;
            /// <summary>
            /// The root hub set by OnDriverLoad; every Raise method dispatches through it and sends
            /// messages as it.
            /// </summary>
            private static Event.CHub mainHub;
            #endregion


            #endregion

            #region Read (external interface)
            /// <summary>
            /// Last pointer position reported by the controller.
            /// </summary>
            private static NancyVector mousePt = new NancyVector(0f, 0f);
            /// <summary>
            /// Held-button state: leftDown stays true from a consumed press until a consumed
            /// release, while the double flags are true only inside the press dispatch.
            /// </summary>
            private static bool leftDown = false;
            private static bool leftDouble = false;
            private static bool rightDown = false;
            private static bool rightDouble = false;
            public static NancyVector MousePt() { return mousePt; }
            public static bool IsLeftDown() { return leftDown; }
            public static bool IsLeftDouble() { return leftDouble; }
            bool IsRightDown() { return rightDown; }
            public static bool IsRightDouble() { return rightDouble; }
            string MouseFocusHub() { return mouseFocusHub; }
            string MouseOverHub() { return mouseOverHub; }

            /// <summary>
            /// Set once hover changes while a hub holds mouse focus; cleared on release and when
            /// ForHotspotHub clears focus.
            /// </summary>
            private static bool dragActive = false;

            public CForController ForController;
            public CForHotspotHub ForHotspotHub;
            public CForGame ForGame;
            #endregion



            /// <summary>
            /// Each facade gets this manager, so the instance-level hover and focus names are
            /// shared among them.
            /// </summary>
            public CManager()
            {
                ForController = new CForController(this);
                ForHotspotHub = new CForHotspotHub(this);
                ForGame = new CForGame(this);
            }

        }
    }
}
