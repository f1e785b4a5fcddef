/*
 * Provides animated transform stages and a clipping container for child objects. Each
 * TransformStage holds a current value and blends it toward a target read from Lua. StartBlend
 * stores the target through SetBlend, and UpdateTime advances the blend on each step. When the
 * blend ends, FinalizeBlend snaps to the target and the host is notified with the stage's name.
 * Rotation, translation and scale stages produce a NancyTRS, while the alpha stage writes alpha to
 * its host. Transformer forwards mouse events to its children only inside its clip, and it pushes
 * that clip onto the shared ClipStack around child rendering.
 */
using System;
using System.Collections.Generic;
using KeraLua;

namespace LORMETRO {
public partial class Lever {
public partial class CAR {

/// <summary>
/// deltaT counts time since StartBlend and finishT is the blend length; the stage is blending while
/// deltaT &lt; finishT, so a new stage (both 0) is idle.
/// </summary>
public abstract class TransformStage {
    public NancyTRS transform;
    public NancyTRS blendedTransform;
    public string name;
    protected Base host;

    private double deltaT;
    private double finishT;
    /// <summary>
    /// Lower bound on blend length, so a zero or negative totalTime still gives a positive divisor
    /// and at least one blending step.
    /// </summary>
    private double MIN_BLEND_TIME = 0.001;
    public abstract int         Get(LuaState luaState);
    public abstract void        Set(LuaState luaState, int stackIdx);

    public abstract void      UpdateTransform(float lerpFactor);
    public abstract void      SetBlend(LuaState luaState, int stackIdx);
    public abstract void      FinalizeBlend();

    public TransformStage(string argName, Base argHost) {
        name = argName;
        deltaT = 0.0; finishT = 0.0;
        host = argHost;
        blendedTransform = NancyTRS.identity;
        transform = NancyTRS.identity;
    }

    /// <summary>
    /// SetBlend runs first so the start value is taken from the current value; starting during a
    /// blend continues from the in-between value without a jump.
    /// </summary>
    public void StartBlend(double totalTime, LuaState luaState, int stackIdx) {
        SetBlend(luaState, stackIdx);
        finishT = Math.Max(totalTime, MIN_BLEND_TIME);
        deltaT = 0.0;
    }

    /// <summary>
    /// Returns true when a blend step ran. The factor is deltaT/finishT clamped to 0..1, and the
    /// host's sine option eases it as sin((f-0.5)π)/2+0.5, which keeps 0 and 1. Example: finishT 2
    /// and deltaT 0.5 give 0.25, eased to about 0.146.
    /// </summary>
    public bool UpdateTime(double elapsedTime) {
        if (IsBlending()) {
            deltaT += elapsedTime;
            double lerpFactor;
            if ((deltaT/finishT) < 0.0) { lerpFactor = 0.0;
            } else if ((deltaT/finishT) > 1.0) { lerpFactor = 1.0;
            } else { lerpFactor = deltaT/finishT; }

            if (host.ForTransformStage_SinLerp()) {
                lerpFactor = Math.Sin((lerpFactor - 0.5)*Math.PI)*0.5 + 0.5;
            }

            UpdateTransform((float)lerpFactor);

            // This check after the update catches the step that crosses finishT. FinalizeBlend
            // then sets the exact target, and the host's done callback receives this stage's name.
            if (!IsBlending()) {
               FinalizeBlend();
               host.ForTransformStage_DoneCallback(this.name);
            }
            return true;
        } else {
            return false;
        }
    }

    /// <summary>
    /// Advances by the remaining time plus one second, enough to push deltaT past finishT so the
    /// done path runs; it does nothing if the stage is not blending.
    /// </summary>
    public void FinishBlendNow() {
        //make it finish now
        UpdateTime(finishT - deltaT + 1.0);
    }

    public bool IsBlending() {
        return deltaT < finishT;
    }
}//class TransformStage

/// <summary>
/// a1 is the blend start, a2 the target and aT the current angle.
/// </summary>
public class RotationStage : TransformStage {
    private float a1; private float aT; private float a2;
    public RotationStage(string argName, Base argHost) : base(argName, argHost) {
        a1 = 0.0f; a2 = 0.0f;
        aT = 0.0f;
    }

    public override int        Get(LuaState luaState) {
        return Lua.Return.Double(luaState, aT);

    }

    /// <summary>
    /// Jumps without blending: start, target and current all take the new angle, and
    /// blendedTransform matches transform, so a later FinalizeBlend changes nothing.
    /// </summary>
    public override void       Set(LuaState luaState, int stackIdx) {
        aT = (float)KeraLua.Lua.LuaLCheckNumber(luaState, stackIdx);
        a1 = a2 = aT;
        UpdateTransform(0.0f);
        blendedTransform = this.transform;
    }

    public override void       UpdateTransform(float lerpFactor) {
        aT = NancyMath.Lerp(a1, a2, lerpFactor);
        transform = NancyTRS.R(aT);
    }

    /// <summary>
    /// Only the target is set here, and StartBlend supplies the timing; a1 takes the current angle
    /// so the blend starts where the object is.
    /// </summary>
    public override void       SetBlend(LuaState luaState, int stackIdx) {
        a2 = (float)KeraLua.Lua.LuaLCheckNumber(luaState, stackIdx);
        blendedTransform = NancyTRS.R(a2);
        a1 = aT;
    }

    public override void       FinalizeBlend() {
        a1 = aT = a2;
        transform = blendedTransform;
    }
}//class RotationStage : TransformStage

/// <summary>
/// Same scheme as RotationStage for an x,y offset read with Lua.Param.GetXY.
/// </summary>
public class TranslationStage : TransformStage {
    private NancyVector p1; private NancyVector pT; private NancyVector p2;
    public TranslationStage(string argName, Base argHost) : base(argName, argHost) {
        p1 = new NancyVector(0,0,0);  p2 = new NancyVector(0,0,0);
        pT = new NancyVector(0,0,0);
    }

    public override int             Get(LuaState luaState) {
        return Lua.VectorHelper.Push(luaState, this.pT);
    }

    public override void            Set(LuaState luaState, int stackIdx) {
        double x = 0.0;
        double y = 0.0;
        Lua.Param.GetXY(luaState, ref x, ref y, stackIdx, false);
        pT.x = (float)x; pT.y = (float)y;
        p1 = p2 = pT;
        UpdateTransform(0.0f);
        blendedTransform = transform;
    }

    public override void            UpdateTransform(float lerpFactor) {
        pT = NancyVector.Lerp(p1, p2, lerpFactor);
        transform = NancyTRS.T(pT.x, pT.y);
    }

    public override void            SetBlend(LuaState luaState, int stackIdx) {
        double x = 0.0;
        double y = 0.0;
        Lua.Param.GetXY(luaState, ref x, ref y, stackIdx, false);
        p2.x = (float)x; p2.y = (float)y;
        blendedTransform = NancyTRS.T(p2.x, p2.y);
        p1 = pT;
    }

    public override void           FinalizeBlend() {
        p1 = pT = p2;
        transform = blendedTransform;
    }
}//class TranslationStage : TransformStage

/// <summary>
/// Starts from the host's current alpha with target 1.0 and writes each value straight to the host,
/// so its transform stays identity.
/// </summary>
public class AlphaStage : TransformStage {
    private float a1; private float aT; private float a2;
    public AlphaStage(string argName, Base argHost) : base (argName, argHost) {
        a1 = aT = argHost.ForTransformStage_GetAlpha(); a2 = 1.0f;
    }

    /// <summary>
    /// 1 is the number of values pushed for Lua.
    /// </summary>
    public override int        Get(LuaState luaState) {
        KeraLua.Lua.LuaPushNumber(luaState, aT);
        return 1;
    }

    public override void       Set(LuaState luaState, int stackIdx) {
        aT = (float)KeraLua.Lua.LuaLCheckNumber(luaState, stackIdx);
        a1 = a2 = aT;
        host.ForTransformStage_SetAlpha(aT);
    }

    public override void       UpdateTransform(float lerpFactor) {
        aT = NancyMath.Lerp(a1, a2, lerpFactor);
        host.ForTransformStage_SetAlpha(aT);
    }

    public override void       SetBlend(LuaState luaState, int stackIdx) {
        a2 = (float)KeraLua.Lua.LuaLCheckNumber(luaState, stackIdx);
        a1 = aT;
    }

    public override void       FinalizeBlend() {
        a1 = aT = a2;
        host.ForTransformStage_SetAlpha(a2);
    }
}//class AlphaStage : TransformStage

/// <summary>
/// Same scheme as TranslationStage, starting at unit scale.
/// </summary>
public class ScaleStage : TransformStage {
    private NancyVector s1; private NancyVector sT; private NancyVector s2;
    public ScaleStage(string argName, Base argHost) : base(argName, argHost) {
        s1 = new NancyVector(1,1,1); s2 = new NancyVector(1,1,1);
        sT = new NancyVector(1,1,1);
    }

    public override int           Get(LuaState luaState) {
        return Lua.VectorHelper.Push(luaState, this.sT);
    }

    public override void          Set(LuaState luaState, int stackIdx) {
        double x = 0.0;
        double y = 0.0;
        Lua.Param.GetXY(luaState, ref x, ref y, stackIdx, false);
        sT.x = (float)x; sT.y = (float)y;
        s1 = s2 = sT;
        UpdateTransform(0.0f);
        blendedTransform = transform;
    }

    public override void           UpdateTransform(float lerpFactor) {
        sT = NancyVector.Lerp(s1, s2, lerpFactor);
        transform = NancyTRS.S(sT.x, sT.y);
    }

    public override void           SetBlend(LuaState luaState, int stackIdx) {
        double x = 0.0;
        double y = 0.0;
        Lua.Param.GetXY(luaState, ref x, ref y, stackIdx, false);
        s2.x = (float)x; s2.y = (float)y;
        blendedTransform = NancyTRS.S(s2.x, s2.y);
        s1 = sT;
    }

    public override void           FinalizeBlend() {
        s1 = sT = s2;
        transform = blendedTransform;
    }
}//class ScaleStage : TransformStage

public class Transformer : Base {

  /// <summary>
  /// Shared by all transformers. Each Render inserts its screen-space clip at index 0 while its
  /// children render, so index 0 is the innermost active clip.
  /// </summary>
  public static List<NancyRect> ClipStack = new List<NancyRect>();

  private NancyRect clip;
  private NancyRect newClip;
  /// <summary>
  /// Set by MouseMove and reused by the other mouse handlers, which therefore see the result of the
  /// latest move.
  /// </summary>
  private bool mouseIsInClip;

  private bool isUI;
  private int clipHash =      "clip".GetHashCode();
  private int AttachHash =    "Attach".GetHashCode();
  private int UIModeHash =    "UIMode".GetHashCode();
  private int disableHash =   "DISABLE".GetHashCode();
  private int enableHash =    "ENABLE".GetHashCode();
  private int showHash =      "SHOW".GetHashCode();
  private int hideHash =      "HIDE".GetHashCode();
  private int playHash =      "PLAY".GetHashCode();
  private int pauseHash =     "PAUSE".GetHashCode();

  public Transformer(LuaState luaState, string localName, Lever.CScene.CInstance parent,
                      Event.CHub parentHub) : 
                      base("ND.TransformerAR", luaState, localName, parent, parentHub) {
      clip           = new NancyRect();
      newClip = new NancyRect();
      mouseIsInClip  = true;
      // Defaults are registered first, then mouse, run, render and receive are replaced with the
      // clip-aware handlers below.
      hub.RegisterAllDefaults();
      hub.SetMouseMove(MouseMove);
      hub.SetMouseBlock(MouseBlock);
      hub.SetChangeCursor(ChangeCursor);
      hub.SetLeftDown(LeftDown);
      hub.SetLeftUp(LeftUp);
      hub.SetRightDown(RightDown);
      hub.SetRightUp(RightUp);
      hub.SetMouseScroll(MouseScroll);
      hub.SetRun(Run);
      hub.SetRender(Render);
      hub.SetReceive(Receive);
  }

  public override void LoadFromLua() {
      cantLoadFields.Add("Attach");
      BaseLoad();
      // A missing clip leaves an empty rectangle, which disables both mouse clipping and the
      // ClipStack push.
      Lua.Table.GetRect(luaState, "clip", ref clip);
      isUI = false;
      Lua.Table.GetBool(luaState, "UIMode", ref isUI);
  }

  public override bool OnIndex(string key) {
      int hash = key.GetHashCode();
      if (hash == AttachHash) { Lua.Return.Function(luaState, LuaAttach);
      } else if (hash == clipHash) { Lua.RectHelper.Push(luaState, this.clip);
      } else { return false; }
      return true;
  }

  public override bool OnNewIndex(string key) {
      int hash = key.GetHashCode();
      if (hash == AttachHash) { KeraLua.Lua.LuaLError(luaState,
                                               "Cannot set field 'Attach' of a transformer AR");
      } else if (hash == clipHash) {
          // Assigning nil empties the clip and so turns clipping off; the value is read from the
          // top of the stack.
          if (KeraLua.Lua.LuaIsNil(luaState, -1)) { clip = new NancyRect();
          } else { clip = Lua.RectHelper.Pull(luaState, -1); }
      } else { return false; }
      return true;
  }

  /// <summary>
  /// The pointer is mapped into this hub's space with the inverse transform before the clip test.
  /// Example: in UI mode, clip left 200, top 50 becomes left 72, top 34, with right and bottom
  /// unchanged.
  /// </summary>
  public bool MouseMove(ref string hubName) {
     if (isUI) {
         //UI mode: shift the clip 128 to the left and 16 up
         newClip = new NancyRect(clip.left-128,clip.top-16, clip.right, clip.bottom);
     } else {
         newClip = clip;
     }
     // An empty clip counts as containing the pointer.
     mouseIsInClip = NancyRect.IsEmpty(newClip) ||
                     Event.CManager.MousePt().Transform(hub.InvTransform()).IsIn(newClip);
     if (mouseIsInClip) { return hub.DistributeMouseMove(ref hubName);
     } else { return false; }
  }

  /// <summary>
  /// This and the following handlers use mouseIsInClip from the latest MouseMove instead of
  /// retesting the pointer.
  /// </summary>
  public bool MouseBlock(ref string hubName) {
     if (mouseIsInClip) { return hub.DistributeMouseBlock(ref hubName); }
     else               { return false; }
  }

  public bool ChangeCursor(ref string hubName, ref string cursor) {
     if (mouseIsInClip) { return hub.DistributeChangeCursor(ref hubName, ref cursor); }
     else               { return false; }
  }

  public bool LeftDown(ref string hubName) {
     if (mouseIsInClip) { return hub.DistributeLeftDown(ref hubName); }
     else               { return false; }
  }

  public bool LeftUp(ref string hubName) {
     if (mouseIsInClip) { return hub.DistributeLeftUp(ref hubName); }
     else               { return false; }
  }

  public bool RightDown(ref string hubName) {
     if (mouseIsInClip) { return hub.DistributeRightDown(ref hubName); }
     else               { return false; }
  }

  public bool RightUp(ref string hubName) {
     if (mouseIsInClip) { return hub.DistributeRightUp(ref hubName); }
     else               { return false; }
  }

  public bool MouseScroll(int delta) {
     if (mouseIsInClip) { return hub.DistributeMouseScroll(delta); }
     else               { return false; }
  }

  private void Run() {
     BaseRun();
     hub.DistributeRun();
  }

  private void Render() {
      // MouseMove may not have run (a hub above took the mouse) or the script changed the clip.
      newClip = isUI ? new NancyRect(clip.left-128, clip.top-16, clip.right, clip.bottom) : clip;
      if (!NancyRect.IsEmpty(newClip)) {
          NancyTRS trans = hub.Transform();
          NancyTRS.TRS trs = trans.GetTRS();
          // Only the translation part of the hub transform is applied, truncated to int; rotation
          // and scale are ignored. Example: clip 0,0,100,50 with translation 10.7,20 pushes
          // 10,20,110,70.
          ClipStack.Insert(0, new NancyRect(newClip.left + (int)trs.t.x,
                                            newClip.top + (int)trs.t.y,
                                            newClip.right + (int)trs.t.x,
                                            newClip.bottom + (int)trs.t.y));
      }
      hub.DistributeRender();
      // Guarded by the same emptiness test as the insert, so each push is paired with one pop,
      // provided children leave ClipStack balanced.
      if (!NancyRect.IsEmpty(newClip)) {
          ClipStack.RemoveAt(0);
      }
  }

  /// <summary>
  /// The action is normalized with AcroToUpper and compared with uppercase names; every action,
  /// matched or not, then goes to BaseReceive.
  /// </summary>
  private void Receive(string sender, string action, LuaState luaState) {
     int hash = action.AcroToUpper().GetHashCode();
     if (hash == enableHash) { hub.SetEnabled(true);
     } else if (hash == disableHash) { hub.SetEnabled(false);
     } else if (hash == showHash) { hub.SetVisible(true);
     } else if (hash == hideHash) { hub.SetVisible(false);
     } else if (hash == playHash) { hub.SetPaused(false);
     } else if (hash == pauseHash) { hub.SetPaused(true);
     }
     BaseReceive(sender, action, luaState);
  }

  [MonoPInvokeCallback(typeof(LuaCallback))]
  public static int LuaAttach(IntPtr luaState) {
      Transformer transformer = Lua.Param.GetUD(luaState, "ND.TransformerAR", 1) as Transformer;
      // Every argument after the transformer at slot 1 is reparented to this hub, so Attach(a, b,
      // c) moves three objects.
      for (int i=2; i<=KeraLua.Lua.LuaGetTop(luaState); i++) {
          Base ownedCAR = Lua.Param.UncheckedGetUD(luaState, i) as Base;
          ownedCAR.SetParentHub(transformer.hub);
      }
      return 0;
  }

}//class Transformer : Base

public partial class XSheet : Base {

}//class XSheet : Base
}//class CAR
}//class Lever
}//namespace LORMETRO
