/*
 * Loads animation state-machine definitions from JSON, binds them to scene nodes, and runs their
 * event sequences frame by frame. SetupWorldAnimMachine reads every data block through
 * ReadAllAnimFiles and ReadFromJson, which bind the named nodes and parse the reset sequence and
 * the other sequences into Event objects. While parsing, every action that names another animation
 * is queued in Main.reader.fineTuneCallAnimEvents. Those names are resolved by Recache only after
 * the whole worldAnimation array exists. At run time SeqDef.StartAny hands a sequence to the
 * owner's ZAnimDefInstance, and SeqDef.Execute advances its current event by Time.deltaTime until
 * no events remain.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using static Mech3AxInterop.Wrapper;

[Serializable]
public class AnimDef
{
	/// <summary>
	/// Sequence trigger kinds. SeqDef.Start and CallAllEventsOfType only start a sequence whose
	/// activation equals the requested kind. When the "activation" string fails to parse, the field
	/// keeps its default 0, which is Initial. InvalidateAnimation writes Invalid so that those
	/// comparisons stop matching.
	/// </summary>
	public enum SeqActivation
	{
		Invalid = -1,
		Initial     = 0,
		OnCall      = 3,
	}

	/// <summary>
	/// Trigger kinds for a whole animation. ReInit only calls Start when activation equals the
	/// style it is given. A string that fails to parse leaves the default 0, which is WeaponHit, so
	/// such an animation never matches the OnStartup pass.
	/// </summary>
	public enum AnimActivation
	{
		Invalid = -1,

		WeaponHit   = 0,
		CollideHit  = 1,
		WeaponOrCollideHit = 2,
		OnCall      = 3,
		OnStartup   = 4
	}
	
	[Serializable]
	public class NamePad
	{
		public string name;
		public string pad;
		
		/// <summary>
		/// Turns a JSON array into one NamePad per element, filling only name. A null node gives
		/// null, and an empty array gives a zero-length array, so callers must handle both cases.
		/// </summary>
		public static NamePad[] FromJsonArray(SimpleJSON.JSONNode data)
		{
			NamePad[] np = null;
			if(data != null)
			{
				LinkedList<NamePad> nps = new LinkedList<NamePad>();
				foreach(SimpleJSON.JSONNode jn in data)
				{
					NamePad np2 = new NamePad();
					np2.name = (string)jn["name"];
					nps.AddLast(np2);
				}
				np = new NamePad[nps.Count];
				nps.CopyTo(np,0);
			}
			return np;
		}
		
		/// <summary>
		/// Single-object form of FromJsonArray. It returns null for a missing node, and only name
		/// is read.
		/// </summary>
		public static NamePad FromJson(SimpleJSON.JSONNode jn)
		{
			NamePad np = null;
			if(jn != null)
			{
				np = new NamePad();
				np.name = (string)jn["name"];
			}
			return np;
		}
	}
	
	[Serializable]
	public class NamePtr
	{
		public string name;
		public int pointer;
		public ZNode node;
		
		/// <summary>
		/// Only name is read from each element. node stays null until ReadFromJson binds it to a
		/// scene ZNode, or until SoundNode parsing or CommonExt.actualNode creates an empty node
		/// for it.
		/// </summary>
		public static NamePtr[] FromJson(SimpleJSON.JSONNode data)
		{
			NamePtr[] np = null;
			if(data != null)
			{
				LinkedList<NamePtr> nps = new LinkedList<NamePtr>();
				foreach(SimpleJSON.JSONNode jn in data)
				{
					NamePtr np2 = new NamePtr();
					np2.name = (string)jn["name"];
					nps.AddLast(np2);
				}
				np = new NamePtr[nps.Count];
				nps.CopyTo(np,0);
			}
			return np;
		}
	}
	
	public class NamePtrFlags
	{
		public string name;
		public int pointer;
		public int flags;
	}
	
	/// <summary>
	/// Selects how ReInit gates an OnStartup start. ByRange.x and ByRange.y are the minimum and
	/// maximum player distance. ReadFromJson fills only the member that matches execType.
	/// </summary>
	public class Execution
	{
		public enum ExecType
		{
			ByRange, ByZone, None
		}
		
		public ExecType execType;
		public Vector2 ByRange;
		public int ByZone;
		public int None;
	}
	
	/// <summary>
	/// A named animation that must have run before this animation's ordinary sequences may start.
	/// The name is resolved after loading, and the result is checked through AnimDef.prereqReady.
	/// </summary>
	public class ActivationPrereq
	{
		public string animation;
		public AnimDef topParent;
		
		/// <summary>
		/// On an fine-tune pass, cache the reference.
		/// </summary>
		public AnimDef cachedPrereq;		
		
		/// <summary>
		/// Reads the capitalised "Animation" key of each entry. Every entry is also queued in the
		/// shared fine-tune list, because the target animation may come from a file that has not
		/// been read yet. A null node gives a null array.
		/// </summary>
		public static ActivationPrereq[] FromJson(SimpleJSON.JSONNode data)
		{
			ActivationPrereq[] actp = null;
			if(data != null)
			{
				LinkedList<ActivationPrereq> ll_actp = new LinkedList<ActivationPrereq>();
				foreach(SimpleJSON.JSONNode jn in data)
				{
					ActivationPrereq actp2 = new ActivationPrereq();
					actp2.animation = (string)jn["Animation"];
					Main.reader.fineTuneCallAnimEvents.AddLast(actp2);
					ll_actp.AddLast(actp2);
				}
				actp = new ActivationPrereq[ll_actp.Count];
				ll_actp.CopyTo(actp,0);
			}
			return actp;
		}

		/// <summary>
		/// Linear search of worldAnimation, where the first AnimDef whose anim_name.name matches
		/// wins. No match leaves cachedPrereq null, and prereqReady then counts the prerequisite as
		/// satisfied.
		/// </summary>
		public void Recache()
		{
			if(this.animation != null)
			{
				foreach(AnimDef ccA in Main.reader.world.worldAnimation)
				{
					if(ccA.anim_name != null && ccA.anim_name.name == this.animation)
					{
						this.cachedPrereq = ccA;
						break;
					}
				}
			}
		}
	}
	
	
	
	/// <summary>
	/// One named, ordered list of events owned by an AnimDef, together with the run-time cursor and
	/// timers that Execute uses to step through them.
	/// </summary>
	[Serializable]
	public class SeqDef
	{	
		public AnimDef owner{get;set;}
		
		public string name;
		public SeqActivation activation;
		
		public Event[] events;
		public int pointer;		
		
		/// <summary>
		/// Seconds since the last StartAny. Start offsets of type Animation or Sequence compare
		/// their duration against this value.
		/// </summary>
		public float sequenceEllapsedTime;
		private float currentEventStartOffset;
		private float currentEventTime;
		private Event _currentEventExecution;
		/// <summary>
		/// Assigning an event loads its timers. currentEventTime becomes data.runtime and
		/// currentEventStartOffset becomes start.duration. For example, an ObjectMotion event with
		/// runtime 10 and a start of [Event, 0.5] waits 0.5 s and then runs for 10 s.
		/// </summary>
		public Event currentEventExecution
		{
			get{
				return this._currentEventExecution;
			}
			set{
				if(value != this._currentEventExecution)
				{
					if(value != null)
					{
						this.currentEventTime = value.data.runtime;
						if(value.start != null)
							this.currentEventStartOffset = value.start.duration;
						else
							this.currentEventStartOffset = 0.0f;
					}
					else
					{
						this.currentEventTime = 0.0f;
						this.currentEventStartOffset = 0.0f;
					}
				}else{
					this.currentEventStartOffset = (value != null && value.start != null) ? value.start.duration : 0.0f;
					this.currentEventTime = (value != null) ? value.data.runtime : 0.0f;
					this._currentEventExecution = null;
				}
				this._currentEventExecution = value;
			}
		}
		
		
		/// <summary>
		/// Folds flat If, Else and Endif marker events into nested lists. The If marker that opens
		/// a depth-1 block stays in nEvents. Every event after it, including nested Ifs, goes into
		/// that If's events and is removed from nEvents, up to the closing Endif, which also stays.
		/// For example, [A, If, B, Else, C, Endif, D] becomes [A, If, Endif, D], with If.events =
		/// [B, Else] and finalElse.events = [C].
		/// </summary>
		public static void NestIfBlocks(LinkedList<Event> nEvents){
			LinkedList<Event> EventsForward = new LinkedList<Event>();
			LinkedList<Event> itemsForRemoval = new LinkedList<Event>();
			Event.EventData.If CurrentIf = null;
			int ifCounter = 0;
			int ifC2 = 0;
			
			foreach(Event ve in nEvents)
			{
				bool defaultIf = false;
				if(ve.data.IfC != null){
					// ifCounter is the current nesting depth. ifC2 counts every If seen so far in
					// this list and is used only to decide whether the body needs its own nesting
					// pass.
					ifCounter++;
					ifC2++;
					if(ifCounter == 1)
					{
						CurrentIf = ve.data.IfC;
						defaultIf = true;
					}
				}
				else if(ve.data.endifC != null){
					//we can only do magic in case this is closing an if, but not a sub if
					if(ifCounter == 1 && CurrentIf != null){
						
						// Inner blocks are folded first, so the else split below sees only this
						// block's own Else markers and not those already moved into nested Ifs.
						if(ifC2 > 1)
							NestIfBlocks(CurrentIf.events);
						
						//we found the last else with no condition here
						LinkedList<Event> elseEvents = new LinkedList<Event>();
						{
							int elseCounter = 0;
							Event.EventData.If.Else currentElse = null;
							// Each parsed Else marker is a distinct object, so the first marker
							// found opens the else part. Events after it go to finalElse, and
							// events after a second marker are left in place. The marker itself
							// stays in If.events.
							foreach(Event ie0 in CurrentIf.events)
							{
								bool isElseMarker = false;
								if(ie0.data.elseC != null && ie0.data.elseC != currentElse)
								{
									isElseMarker = true;
									if(elseCounter == 0)
									{
										currentElse = ie0.data.elseC;
									}
									elseCounter++;
								}
								
								if(elseCounter == 1 && !isElseMarker && currentElse != null)
								{
									CurrentIf.finalElse.events.AddLast(ie0);
									elseEvents.AddLast(ie0);
								}
								
							}
							
							foreach(Event ele in elseEvents)
							{
								CurrentIf.events.Remove(ele);
							}
							
							// The else branch may contain its own If blocks, so it gets its own
							// nesting pass.
							NestIfBlocks(CurrentIf.finalElse.events);
						}
						
					}
					
					ifCounter--;
					
					if(ifCounter == 0)
						CurrentIf = null;
				}
				// defaultIf keeps the opening If marker in the outer list. After the Endif at
				// depth 1 has dropped the counter to 0, that Endif is also kept in the outer list.
				if(ifCounter >= 1 && CurrentIf != null && !defaultIf){
					CurrentIf.events.AddLast(ve);
					EventsForward.AddLast(ve);
				}
			}
			
			// Removal happens after the loop because a LinkedList cannot change while foreach is
			// enumerating it.
			foreach(Event ve1 in EventsForward)
			{
				nEvents.Remove(ve1);
			}
		}
		
		/// <summary>
		/// Via FromJson, extra work is done to shuffle the events.
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public static SeqDef FromJsonNode(SimpleJSON.JSONNode data, AnimDef owner)
		{
			SeqDef sq = null;
			if(data != null)
			{
				// A null node gives a null sequence, and ReadFromJson stores that null as
				// reset_sequence.
				sq = new SeqDef();
				sq.owner = owner;
				sq.name = (string)data["name"];
				try{
					sq.activation = (SeqActivation)Enum.Parse(typeof(SeqActivation),(string)data["activation"]);
				}catch{}
				
				SimpleJSON.JSONNode jEvents = data["events"];
				if(jEvents != null)
				{
					LinkedList<Event> evls = new LinkedList<Event>();
					
					foreach(SimpleJSON.JSONNode je in jEvents)
					{
						AnimDef.Event ae = new AnimDef.Event();
						// The owner links must be in place before EventData.FromJson runs. Sound,
						// light and child actions look up topParent.nodes while they parse, and
						// topParent walks EventData, Event, SeqDef and then AnimDef.
						ae.owner = sq;
						ae.data = Event.EventData.FromJson(je["data"],ae);
						ae.start = Event.StartOffsetVar.FromJson(je["start"]);
						evls.AddLast(ae);
					}
					
					// After nesting, events holds only the top-level events. If bodies are
					// reachable only through their If marker, so they run all at once inside
					// ExecuteEventData rather than being stepped by Execute.
					NestIfBlocks(evls);
					
					sq.events = new Event[evls.Count];
					evls.CopyTo(sq.events,0);
				}
			}
			
			return sq;
		}
		
		/// <summary>
		/// Returns the event after the current one by scanning the array. Only when the current
		/// event is the last one and carries a Loop with loop_count above 0 does it wrap to the
		/// first event and decrement the count. With loop_count 2 the events run three passes in
		/// total, and then null is returned so that Execute stops the sequence.
		/// </summary>
		public Event NextEvent()
		{
			Event nextEvent = null;
			if(this.currentEventExecution != null)
			{
				Event first = null;
				Event current = null;
				Event nextAfterCurrent = null;
				
				foreach(Event e in this.events)
				{
					if(first == null){
						first = e;
					}
					
					if(current == null){
						if(e == this.currentEventExecution)
							current = e;
					}else{
						nextAfterCurrent = e;
						break;
					}
				}
				
				if(nextAfterCurrent == null && this.currentEventExecution.data.loop != null && this.currentEventExecution.data.loop.loop_count > 0)
				{
					nextAfterCurrent = first;
					this.currentEventExecution.data.loop.loop_count -= 1;
				}
				
				nextEvent = nextAfterCurrent;
			}
			return nextEvent;
		}
		
		/// <summary>
		/// The default kind makes an argument-less call start only sequences marked Initial.
		/// </summary>
		public void Start(SeqActivation actType = SeqActivation.Initial)
		{
			if(this.activation == actType)
				this.StartAny();
		}
		
		/// <summary>
		/// Starts the sequence whatever its activation is. The reset sequence skips the
		/// prerequisite check and does not mark the owner as run. Any other sequence sets
		/// ranAtLeastOnce before its prerequisites are checked. Nothing happens when the sequence
		/// has no events or the owner has no defInstance.
		/// </summary>
		public void StartAny()
		{
			if(this.events != null && this.events.Length > 0)
			{
				bool resetSeq = false;
				
				if(this.owner.reset_sequence != this)
				{
					if(!this.owner.ranAtLeastOnce)
						this.owner.ranAtLeastOnce = true;
				}else{
					resetSeq = true;	
				}
				
				bool prereqsReady = true;
				if(!resetSeq)
				{
					prereqsReady = this.owner.prereqReady;
				}
				
				if(prereqsReady && this.owner.defInstance != null)
				{
					// Setting the first event through the property loads its start offset and
					// runtime. The elapsed time restarts even when the sequence was already
					// running.
					this.currentEventExecution = this.events[0];
					this.owner.defInstance.AddSequenceExecution(this);
					this.sequenceEllapsedTime = 0.0f;
				}	
			}
			
		}
		
		/// <summary>
		/// Per-frame step. While a called animation with wait_for_completion still has pending
		/// sequences, the event is held and only the elapsed time grows. When the start offset is
		/// met, the runtime counts down and ExecuteEventData runs every frame until the runtime
		/// reaches 0, and then the next event is taken.
		/// </summary>
		public void Execute()
		{
			this.sequenceEllapsedTime += Time.deltaTime;
			
			if(this.currentEventExecution != null)
			{
				bool pendingAnimation = false;
				if(this.currentEventExecution.data.call_animation != null && this.currentEventExecution.data.call_animation.wait_for_completion 
					&& this.currentEventExecution.data.call_animation.cachedAnimDef != null)
				{
					// Waiting depends on the called animation's ZAnimDefInstance. An animation
					// that was never bound to a scene node has none, so the wait is skipped.
					ZAnimDefInstance dr = this.currentEventExecution.data.call_animation.cachedAnimDef.defInstance;
					if(dr != null && dr.numberOfPendingSequences > 0)
					{
						pendingAnimation = true;
					}					
				}

				
				if(!pendingAnimation)
				{
					bool readyToRun = false;
					if(this.currentEventExecution.start != null)
					{
						switch(this.currentEventExecution.start.startOffset)
						{
							// An Event offset is a private countdown from start.duration that
							// begins when the event becomes current.
							case Event.StartOffset.Event:
								this.currentEventStartOffset = Mathf.MoveTowards(this.currentEventStartOffset,0,Time.deltaTime);
								readyToRun = this.currentEventStartOffset <= 0;
								break;
							// For both Animation and Sequence, duration is measured from the
							// sequence start. Offsets of 0 and 1.5 make the second event wait
							// until 1.5 s after StartAny. Any other startOffset value, such as the
							// 0 left by a failed parse, matches no case, so the event never
							// becomes ready.
							case Event.StartOffset.Animation:
							case Event.StartOffset.Sequence:
								readyToRun = this.sequenceEllapsedTime >= this.currentEventExecution.start.duration;
								break;
						}
					}else{
						readyToRun = true;
					}
	
					if(readyToRun)
					{
						// The countdown happens before the action runs, so an event whose runtime
						// is 0 executes exactly once and advances in the same frame. Three such
						// events take three frames.
						this.currentEventTime = Mathf.MoveTowards(this.currentEventTime,0,Time.deltaTime);
						this.currentEventExecution.ExecuteEventData();
						if(this.currentEventTime <= 0.0f)
						{
							this.currentEventExecution = NextEvent();
						}						
					}
				}
			}else{
				// With no current event left, the sequence asks its owner's instance to remove it
				// from execution.
				this.owner.defInstance.StopSequenceExecution(this);
			}
		}		
		
		/// <summary>
		/// Stopping is delegated to defInstance, so it does nothing when the animation has no scene
		/// instance.
		/// </summary>
		public void Stop()
		{
			if((this.owner != null) && (this.owner.defInstance != null))
				this.owner.defInstance.StopSequenceExecution(this);	
		}
	}
	
	[Serializable]
	public class Event
	{
		public SeqDef owner{get;set;}
		
		public EventData data;
		
		/// <summary>
		/// Runs every action present on this event, in this fixed order. When an If is present, its
		/// chosen branch runs here too, recursively, with no start offsets or runtimes applied to
		/// the events in that branch.
		/// </summary>
		public void ExecuteEventData()
		{
			if(this.data.IfC != null)
				this.data.IfC.Execute();
			if(this.data.object_active_state != null)
				this.data.object_active_state.Execute();
			if(this.data.object_scale_state != null)
				this.data.object_scale_state.Execute();
			if(this.data.object_translate_state != null)
				this.data.object_translate_state.Execute();
			if(this.data.call_animation != null)
				this.data.call_animation.Execute();
			if(this.data.stopAnimation != null)
				this.data.stopAnimation.Execute();
			if(this.data.invalidateAnimation != null)
				this.data.invalidateAnimation.Execute();
			if(this.data.callSequence != null)
				this.data.callSequence.Execute();
			if(this.data.stopSequence != null)
				this.data.stopSequence.Execute();
			if(this.data.resetAnimation != null)
				this.data.resetAnimation.Execute();
			if(this.data.fog_state != null)
				this.data.fog_state.Execute();
			if(this.data.object_motion != null)
				this.data.object_motion.Execute();
			if(this.data.object_motion_from_to != null)
				this.data.object_motion_from_to.Execute();
			if(this.data.object_add_child != null)
				this.data.object_add_child.Execute();
			if(this.data.sound != null)
				this.data.sound.Execute();
			if(this.data.sound_node != null)
				this.data.sound_node.Execute();
			if(this.data.loop != null)
				this.data.loop.Execute();
			if(this.data.object_opacity_state != null)
				this.data.object_opacity_state.Execute();
			if(this.data.object_opacity_from_to != null)
				this.data.object_opacity_from_to.Execute();
			if(this.data.light_state != null)
				this.data.light_state.Execute();
		}
		
		public enum StartOffset
		{
			Animation = 1,
			Sequence = 2,
			Event = 3
		}
		
		public class StartOffsetVar
		{
			public StartOffset startOffset;
			public float duration;
			
			/// <summary>
			/// Expects a two-element array of [offset kind, duration]. A kind that fails to parse
			/// is logged and leaves startOffset at 0, while duration is still read.
			/// </summary>
			public static StartOffsetVar FromJson(SimpleJSON.JSONNode data)
			{
				StartOffsetVar sov = null;
				if(data != null)
				{
					sov = new StartOffsetVar();
					try{
						sov.startOffset = (StartOffset)Enum.Parse(typeof(StartOffset), (string)data[0]);
					}catch{
						Debug.LogError("that's...weird");
					}
					sov.duration = (float)data[1];
				}
				return sov;
			}
		}
		
		[Serializable]
		public class EventData
		{			
			public Event ownerEvent{get;set;}
			
			/// <summary>
			/// How long Execute keeps re-running the event. The first interpolating action present
			/// supplies it. Every other kind of event gets 0 and runs for a single frame.
			/// </summary>
			public float runtime
			{
				get
				{
					if(this.object_motion_from_to != null)
						return this.object_motion_from_to.run_time;
					else if(this.object_opacity_from_to != null)
						return this.object_opacity_from_to.runtime;
					else if(this.object_motion != null)
						return this.object_motion.runtime;
					else if(this.object_opacity_from_to != null)
						return this.object_opacity_from_to.runtime;
					return 0.0f;
				}
			}
			
			/// <summary>
			/// Each action is looked up by its JSON key, and a missing key leaves that action null.
			/// The If, Else, Elif and Endif keys only create marker objects, which NestIfBlocks
			/// uses later to restructure the event list.
			/// </summary>
			public static EventData FromJson(SimpleJSON.JSONNode data, Event owner)
			{
				EventData ed = null;
				if(data != null)
				{
					ed = new EventData();
					// ownerEvent must be set before the actions are parsed, because their
					// CommonExt.topParent reads it during parsing.
					ed.ownerEvent = owner;
					
					ed.object_active_state = ObjectActiveState.FromJson(data["ObjectActiveState"], ed);
					ed.object_scale_state = ObjectScaleState.FromJson(data["ObjectScaleState"], ed);
					ed.object_translate_state = ObjectTranslateState.FromJson(data["ObjectTranslateState"], ed);
					ed.call_animation = CallAnimation.FromJson(data["CallAnimation"], ed);
					ed.stopAnimation = StopAnimation.FromJson(data["StopAnimation"], ed);
					ed.callSequence = CallSequence.FromJson(data["CallSequence"], ed);
					ed.stopSequence = StopSequence.FromJson(data["StopSequence"], ed);
					ed.fog_state = FogState.FromJson(data["fog_state"], ed);
					ed.object_motion = ObjectMotion.FromJson(data["ObjectMotion"], ed);
					ed.object_motion_from_to = ObjectMotionFromTo.FromJson(data["ObjectMotionFromTo"], ed);
					ed.sound = Sound.FromJson(data["Sound"], ed);
					ed.sound_node = SoundNode.FromJson(data["SoundNode"], ed);
					ed.loop = Loop.FromJson(data["Loop"], ed);
					ed.object_add_child = ObjectAddChild.FromJson(data["ObjectAddChild"], ed);
					ed.invalidateAnimation = InvalidateAnimation.FromJson(data["InvalidateAnimation"], ed);
					ed.resetAnimation = ResetAnimation.FromJson(data["ResetAnimation"], ed);
					ed.object_opacity_state = ObjectOpacityState.FromJson(data["ObjectOpacityState"], ed);
					ed.object_opacity_from_to = ObjectOpacityFromTo.FromJson(data["ObjectOpacityFromTo"], ed);
					ed.light_state = LightState.FromJson(data["LightState"], ed);
					
					if(data["If"] != null)
					{
						ed.IfC = new If();
						// Giving the If's CommonExt its parentData lets a PlayerRange test reach
						// the animation's mainManagerNode.
						ed.IfC.common = new CommonExt(ed.IfC){parentData=ed};
						ReadCondition(ed.IfC, data["If"]);
					}
					
					if(data["Else"] != null)
					{
						ed.elseC = new If.Else();
					}
					
					if(data["Elif"] != null)
					{
						ed.elifC = new If.Elseif();
						ReadCondition(ed.elifC.ifC, data["Elif"]);
					}
					
					if(data["Endif"] != null)
					{
						ed.endifC = new Endif();
					}
				}
				return ed;
			}
			
			/// <summary>
			/// Keys are checked in a fixed order, and each key found overwrites conditionType, so
			/// when several are present the last one checked wins. The AnimationLod and HwRender
			/// values are not read. Their fields are set to 0 and true.
			/// </summary>
			private static void ReadCondition(If cond, SimpleJSON.JSONNode jCond)
			{
				if(jCond["RandomWeight"] != null)
				{
					cond.conditionType = If.ConditionType.RandomWeight;
					cond.RandomWeight = (float)jCond["RandomWeight"];
				}
				if(jCond["PlayerRange"] != null)
				{
					cond.conditionType = If.ConditionType.PlayerRange;
					cond.playerRange = (float)jCond["PlayerRange"];
				}
				if(jCond["PlayerFirstPerson"] != null)
				{
					cond.conditionType = If.ConditionType.PlayerFirstPerson;
					cond.PlayerFirstPerson = (bool)jCond["PlayerFirstPerson"];
				}
				if(jCond["AnimationLod"] != null)
				{
					cond.conditionType = If.ConditionType.AnimationLod;
					cond.AnimationLod = 0;
				}
				if(jCond["HwRender"] != null)
				{
					cond.conditionType = If.ConditionType.HwRender;
					cond.HwRender = true;
				}
			}
			
			public Sound sound;
			public class Sound
			{
				public CommonExt common;
				
				public ZSound cached;	
				public Parameters.AtNode at_node;
				
				/// <summary>
				/// An optional "at_node" is matched by its first element against the animation's
				/// node list, and the first match gives the sound's anchor. The clip is looked up
				/// by name, first in the current world's sound set and then in the common set. Only
				/// the file name without its extension is kept and passed to ZSound.FromFile.
				/// </summary>
				public static Sound FromJson(SimpleJSON.JSONNode data, EventData owner)
				{
					AnimDef.Event.EventData.Sound ds = null;
					if(data != null)
					{
						ds = new Sound();
						ds.common = new CommonExt(ds);
						ds.common.parentData = owner;
						
						if(data["at_node"] != null)
						{
							foreach(AnimDef.NamePtr np in ds.common.topParent.nodes)
							{
								if(np.name == (string)data["at_node"][0])
								{
									ds.at_node = new AnimDef.Parameters.AtNode(ds.common.topParent);
									ds.at_node.ptr = np;
									if(data["at_node"]["translation"] != null)
										ds.at_node.translation = (Vector3)data["at_node"]["translation"];
									break;
								}
							}
						}
						
						if(data["name"] != null)
						{
							ds.common.name = (string)data["name"];
							
							string assetFilename = null;
							
							SimpleJSON.JSONNode Sets = ZMechDFN.ZRDnode(Main.reader.mainReaderSoundDefs[0],"SETS/"+Main.reader.cWorld);
							foreach(SimpleJSON.JSONNode jSound in Sets)
							{
								if(jSound[0] == ds.common.name)
								{
									assetFilename = System.IO.Path.GetFileNameWithoutExtension( (string)jSound[1] );
									break;
								}
							}
							if(assetFilename == null)
							{
								SimpleJSON.JSONNode SetsCommon = ZMechDFN.ZRDnode(Main.reader.mainReaderSoundDefs[0],"SETS/common");
								foreach(SimpleJSON.JSONNode jSound in SetsCommon)
								{
									if(jSound[0] == ds.common.name)
									{
										assetFilename = System.IO.Path.GetFileNameWithoutExtension( (string)jSound[1] );
										break;
									}
								}
							}
							
							if(assetFilename != null)
							{
								ds.cached = ZSound.FromFile(assetFilename);
							}
						}
					}
					return ds;
				}
				
				/// <summary>
				/// Plays the cached clip as a one-shot at a position taken from the anchor node
				/// when it is bound, or else from the named node, plus the anchor translation. With
				/// neither node available, the position is the world origin plus the translation.
				/// </summary>
				public void Execute()
				{
					if(this.cached != null)
					{
						bool atNodeSet = false;
						Vector3 val = Vector3.zero;
						Vector3 transVal = Vector3.zero;
						if(this.at_node != null)
						{
							if(this.at_node.ptr != null && this.at_node.ptr.node != null && this.at_node.ptr.node.unityOb != null)
							{
								val = this.at_node.ptr.node.unityOb.transform.position;
								
								atNodeSet = true;
							}
							transVal = this.at_node.translation;
						}
						
						if(!atNodeSet && this.common.actualNode != null){
							val = this.common.actualNode.transform.position;
						}
						
						for(int c = 0; c < 10; c++)
						AudioSource.PlayClipAtPoint(this.cached.clip, val+transVal);
					}
				}
			}
			
			public SoundNode sound_node;
			/// <summary>
			/// Sound bound to a named node, using a persistent AudioSource attached at parse time
			/// so that it can loop.
			/// </summary>
			public class SoundNode
			{
				public CommonExt common;
				
				public bool active_state;
				public Parameters.AtNode at_node;
				
				public ZSound cached;
				public AudioSource aSource;
				
				public static SoundNode FromJson(SimpleJSON.JSONNode data, EventData owner)
				{
					AnimDef.Event.EventData.SoundNode dlNode = null;
					if(data != null)
					{
						dlNode = new SoundNode();
						dlNode.common = new CommonExt(dlNode);
						dlNode.common.parentData = owner;
		
						if(data["at_node"] != null)
						{
							foreach(AnimDef.NamePtr np in dlNode.common.topParent.nodes)
							{
								if(np.name == (string)data["at_node"][0])
								{
									dlNode.at_node = new AnimDef.Parameters.AtNode(dlNode.common.topParent);
									dlNode.at_node.ptr = np;
									if(data["at_node"]["translation"] != null)
										dlNode.at_node.translation = (Vector3)data["at_node"]["translation"];
									break;
								}
							}
						}
						
						if(data["name"] != null)
						{
							dlNode.common.name = (string)data["name"];
							
							// When the named node has no scene object, an empty ZNode with a
							// GameObject is created and parented under the world's first node.
							// This gives actualNode a target to hold the AudioSource.
							foreach(AnimDef.NamePtr np in dlNode.common.topParent.nodes)
							{
								if(np.name == dlNode.common.name)
								{
									if(np.node == null){
										ZEmpty empty = new ZEmpty();
										empty.name = np.name;
										empty.parent = -1;
										
										ZNode zn = new ZNode();
										zn.abstractNodeType = ZNode.NodeType.Empty;
										zn.obj = empty;
										zn.name = np.name;
										
										zn.unityOb = new GameObject(zn.name);
										zn.unityOb.AddComponent<ZNodeInstance>().zNode = zn;
										zn.unityOb.AddComponent<ZAnimDefRefNode>().parentAnimDef = dlNode.common.topParent;
										
										np.node = zn;
										zn.unityOb.transform.SetParent(Main.reader.world.nodes[0].unityOb.transform);
									}
								}
							}

							
							if(dlNode.common.actualNode != null){
								dlNode.aSource = dlNode.common.actualNode.AddComponent<AudioSource>();
								// A spatialBlend of 1 makes the source fully 3D, so its volume
								// depends on the listener's distance from the node.
								dlNode.aSource.spatialBlend = 1.0f;
							}
							
							string assetFilename = null;
							bool looped = false;
							
							SimpleJSON.JSONNode Sets = ZMechDFN.ZRDnode(Main.reader.mainReaderSoundDefs[0],"SETS/"+Main.reader.cWorld);
							foreach(SimpleJSON.JSONNode jSound in Sets)
							{
								if(jSound[0] == dlNode.common.name)
								{
									assetFilename = System.IO.Path.GetFileNameWithoutExtension( (string)jSound[1] );
									// Every entry of the matching set record is compared with
									// "LOOPED", so that flag may appear anywhere after the name.
									foreach(SimpleJSON.JSONNode jFlag in jSound)
									{
										if(jFlag == "LOOPED"){
											looped = true;
										}
									}
									break;
								}
							}
							if(assetFilename == null)
							{
								SimpleJSON.JSONNode SetsCommon = ZMechDFN.ZRDnode(Main.reader.mainReaderSoundDefs[0],"SETS/common");
								foreach(SimpleJSON.JSONNode jSound in SetsCommon)
								{
									if(jSound[0] == dlNode.common.name)
									{
										assetFilename = System.IO.Path.GetFileNameWithoutExtension( (string)jSound[1] );
										foreach(SimpleJSON.JSONNode jFlag in jSound)
										{
											if(jFlag == "LOOPED"){
												looped = true;
											}
										}
										break;
									}
								}
							}
							
							if(assetFilename != null)
							{
								dlNode.cached = ZSound.FromFile(assetFilename);
								if(dlNode.cached != null)
									dlNode.cached.looped = looped;
							}
						}
					}
					return dlNode;
				}
				
				/// <summary>
				/// Moves the node to the anchor position plus the translation, then assigns the
				/// clip and loop flag and calls Play. Play restarts the clip, so each call starts
				/// it from the beginning.
				/// </summary>
				public void Execute()
				{
					if(this.cached != null)
					{
						bool atNodeSet = false;
						Vector3 val = Vector3.zero;
						Vector3 transVal = Vector3.zero;
						if(this.at_node != null)
						{
							if(this.at_node.ptr != null && this.at_node.ptr.node != null)
							{
								val = this.at_node.ptr.node.unityOb.transform.position;
								
								atNodeSet = true;
							}
							transVal = this.at_node.translation;
						}
						
						if(!atNodeSet && this.common.actualNode != null){
							val = this.common.actualNode.transform.position;
						}
						
						if(this.common.actualNode != null)
						{
							this.common.actualNode.transform.position = val + transVal;
							
							if(this.aSource != null)
							{
								if(this.aSource.clip != this.cached.clip){
									this.aSource.clip = this.cached.clip;
								}
								this.aSource.loop = this.cached.looped;
								
								this.aSource.volume = 10.0f;
								this.aSource.Play();
							}
						}
					}
				}
			}
        	
			public LightState light_state;
			public class LightState{
				public CommonExt common;
				
				public bool active_state;
				public bool directional;
				public bool saturated;
				public bool subdivide;
				public bool static_;
				public Parameters.AtNode at_node;
				public Vector2 range;
				public Color color;
				public float ambient;
				public float diffuse;
				
				/// <summary>
				/// Reads into the lights list (onList = Lights), so actualNode resolves through the
				/// animation's lights and creates an empty node for them on demand. Each flag is
				/// wrapped in try, so a missing key leaves it false. When the anchor node is
				/// already bound, the light object is positioned at parse time.
				/// </summary>
				public static LightState FromJson(SimpleJSON.JSONNode data, EventData owner)
				{
					AnimDef.Event.EventData.LightState dispLightState = null;
					if(data != null)
					{
						dispLightState = new LightState();
						dispLightState.common = new CommonExt(dispLightState);
						dispLightState.common.onList = CommonExt.OnList.Lights;
						dispLightState.common.name = (string)data["name"];
						dispLightState.common.parentData = owner;
						
						try{dispLightState.active_state = (bool)data["active_state"];}catch{}
						try{dispLightState.directional = (bool)data["directional"];}catch{}
						try{dispLightState.saturated = (bool)data["saturated"];}catch{}
						try{dispLightState.subdivide = (bool)data["subdivide"];}catch{}
						try{dispLightState.static_ = (bool)data["static_"];}catch{}
						if(data["at_node"] != null)
						{
							try{
								if(data["at_node"]["node"] != null)
								{
									foreach(AnimDef.NamePtr np in dispLightState.common.topParent.nodes)
									{
										if(np.name == (string)data["at_node"]["node"])
										{
											dispLightState.at_node = new AnimDef.Parameters.AtNode(dispLightState.common.topParent);
											dispLightState.at_node.ptr = np;
											if(data["at_node"]["translation"] != null)
												dispLightState.at_node.translation = (Vector3)data["at_node"]["translation"];
											if(dispLightState.at_node.ptr.node != null)
											{
												dispLightState.common.actualNode.transform.position = dispLightState.at_node.ptr.node.unityOb.transform.position + dispLightState.at_node.translation;	
											}
											break;
										}
									}
								}
							}catch{
								Debug.Log("Error parsing AtNode entry.");
							}
						}
						try{dispLightState.range = (Vector2)data["range"];}catch{}
						if(data["color"] != null)
						{
							dispLightState.color = new Color();
							dispLightState.color.r = (float)data["color"][0];
							dispLightState.color.g = (float)data["color"][1];
							dispLightState.color.b = (float)data["color"][2];
							dispLightState.color.a = 1.0f;
						}
						try{dispLightState.ambient = (float)data["ambient"];}catch{}
						try{dispLightState.diffuse = (float)data["diffuse"];}catch{}
					}
					return dispLightState;
				}
				
				/// <summary>
				/// Adds a Light component the first time it runs. range.y is scaled by 8, so 25
				/// becomes a range of 200. An active light gets hard shadows. The whole light
				/// object is shown or hidden with active_state.
				/// </summary>
				public void Execute()
				{
					if(this.common.actualNode != null)
					{	
						Light disp = this.common.actualNode.GetComponent<Light>();
						if(disp == null){
							disp = this.common.actualNode.AddComponent<Light>();
						}
						if(this.directional)
						{
							disp.type = LightType.Directional;
						}else{
							disp.type = LightType.Point;
						}
						disp.color = this.color;
						disp.range = this.range.y*8;
						
						if(this.at_node != null && this.at_node.ptr.node != null)
						{
							this.common.actualNode.transform.position = this.at_node.ptr.node.unityOb.transform.position + this.at_node.translation;
						}
						
						disp.gameObject.SetActive(this.active_state);
						if(this.active_state)
							disp.shadows = LightShadows.Hard;
						else
							disp.shadows = LightShadows.None;
					}
				}
			}			
			
			public ObjectMotion object_motion;
			/// <summary>
			/// Free motion of a node with gravity, spin, velocity easing and scale growth. When a
			/// bounce sequence is set, it is checked against ground surfaces each frame.
			/// </summary>
			public class ObjectMotion{
				public string node;
				public bool impact_force;
				
				public enum GravityMode
				{
					Local 	= 0,
					Complex	= 1,
					NoAltitude = 2
				}
				
				public class Gravity
				{
					public GravityMode mode;
					public float value;
				}
				public Gravity gravity;
				
				public Vector4 translation_range_min;
				public Vector4 translation_range_max;
				Vector3 translation_range;
				
				public class FixedTriVector3
				{
					public Vector3 a;
					public Vector3 b;
					public Vector3 c;
				}
				public FixedTriVector3 translation;
				
				public class ForwardRotation
				{
					public Vector2 Time;
					public float distance;
				}
				public ForwardRotation forward_rotation;
				
				public class FixedBiVector3
				{
					public Vector3 a;
					public Vector3 b;
				}
				public FixedBiVector3 xyz_rotation;
				public FixedBiVector3 scale;
				
				public class FixedTriString
				{
					public string a;
					public string b;
					public string c;
				}
				public FixedTriString bounce_sequence;
				public string bounce_sound;
				
				public class BounceSound
				{
					public string name;
					public float volume;
				}
				
				/// <summary>
				/// Defaults to 10 s when the JSON has no runtime. This value becomes the event's
				/// runtime, so Execute runs the motion for that long.
				/// </summary>
				public float runtime;
				private float _runtime;

				public CommonExt common;

				public Vector3 velocity,custom2,custom3;
				Vector3 randomA,randomB,randomC;

				/// <summary>
				/// Parses each optional part. common.parentData is assigned only at the end, so
				/// topParent is null while this method runs. The three random vectors are drawn
				/// once per parsed event, so repeated runs reuse the same values.
				/// </summary>
				public static ObjectMotion FromJson(SimpleJSON.JSONNode data, EventData owner)
				{
					AnimDef.Event.EventData.ObjectMotion dOM = null;
					if(data != null)
					{
						dOM = new ObjectMotion();
						dOM.common = new CommonExt(dOM);
						dOM.common.name = (string)data["node"];
						
						if(data["impact_force"] != null)
						{
							dOM.impact_force = (bool)data["impact_force"];
						}
						
						if(data["gravity"] != null)
						{
							dOM.gravity = new Gravity();
							try{dOM.gravity.mode = (GravityMode)Enum.Parse(typeof(GravityMode), (string)data["gravity"]["mode"]);}
							catch{}
							try{dOM.gravity.value = (float)data["gravity"]["value"];}catch{}
						}
						
						if(data["xyz_rotation"] != null)
						{
							dOM.xyz_rotation = new FixedBiVector3();
							dOM.xyz_rotation.a = (Vector3)data["xyz_rotation"][0];
							dOM.xyz_rotation.b = (Vector3)data["xyz_rotation"][1];
						}
						
						if(data["scale"] != null)
						{
							dOM.scale = new FixedBiVector3();
							dOM.scale.a = (Vector3)data["scale"][0];
							dOM.scale.b = (Vector3)data["scale"][1];
						}
						
						if(data["translation"] != null)
						{
							dOM.translation = new FixedTriVector3();
							dOM.translation.a = (Vector3)data["translation"][0];
							dOM.translation.b = (Vector3)data["translation"][1];
							dOM.translation.c = (Vector3)data["translation"][2];
							//kluge
							dOM.translation.b = dOM.translation.a;
						}
						
						if(data["translation_range_min"] != null)
						{
							dOM.translation_range_min = (Vector4)data["translation_range_min"];
							// The Vector4 is narrowed to x, y and z. When a maximum is also given,
							// each axis is then drawn uniformly between the minimum and the
							// maximum.
							dOM.translation_range = (Vector3)dOM.translation_range_min;
						}
						if(data["translation_range_max"] != null)
						{
							dOM.translation_range_max = (Vector4)data["translation_range_max"];
							dOM.translation_range.x = UnityEngine.Random.Range(dOM.translation_range.x,dOM.translation_range_max.x);
							dOM.translation_range.y = UnityEngine.Random.Range(dOM.translation_range.y,dOM.translation_range_max.y);
							dOM.translation_range.z = UnityEngine.Random.Range(dOM.translation_range.z,dOM.translation_range_max.z);
						}
						
						if(data["forward_rotation"] != null)
						{
							dOM.forward_rotation = new ForwardRotation();
							try{dOM.forward_rotation.Time = (Vector2)data["forward_rotation"]["Time"];}catch{}
							try{dOM.forward_rotation.distance = (float)data["forward_rotation"]["distance"];}catch{}
						}
						
						if(data["runtime"] != null)
						{
							dOM.runtime = (float)data["runtime"];
						}else{
							dOM.runtime = 10.0f;
						}
						
						if(data["bounce_sequence"] != null)
						{
							dOM.bounce_sequence = new FixedTriString();
							dOM.bounce_sequence.a = (string)data["bounce_sequence"][0];
							dOM.bounce_sequence.b = (string)data["bounce_sequence"][1];
							dOM.bounce_sequence.c = (string)data["bounce_sequence"][2];
						}
						
						dOM.common.parentData = owner;
						dOM.randomA = new Vector3(UnityEngine.Random.Range(0.0f,1.0f),UnityEngine.Random.Range(0.0f,1.0f),UnityEngine.Random.Range(0.0f,1.0f));
						dOM.randomB = new Vector3(UnityEngine.Random.Range(0.0f,1.0f),UnityEngine.Random.Range(0.0f,1.0f),UnityEngine.Random.Range(0.0f,1.0f));
						dOM.randomC = new Vector3(UnityEngine.Random.Range(0.0f,1.0f),UnityEngine.Random.Range(0.0f,1.0f),UnityEngine.Random.Range(0.0f,1.0f));

					}
					return dOM;
				}
				
				/// <summary>
				/// Per-frame motion. Gravity adds gravity.value along world up to the velocity
				/// every second. NoAltitude also turns off the ground test. xyz_rotation.a is a
				/// spin rate in radians per second, converted to degrees. With mirrorData set,
				/// rotation and translation have x reflected.
				/// </summary>
				public void Execute(){
					if(this.common != null && this.common.actualNode != null)
					{
						Vector3 prevPos = this.common.actualNode.transform.position;
						bool ignoreGround = false;
						if(this.gravity != null)
						{
							switch(this.gravity.mode)
							{
								case GravityMode.Local:
								case GravityMode.Complex:
									this.velocity += (Vector3.up * this.gravity.value) * Time.deltaTime;
									
									this.common.actualNode.transform.Translate(this.velocity*Time.deltaTime, Space.World);
									break;
								case GravityMode.NoAltitude:
									this.velocity += (Vector3.up * this.gravity.value) * Time.deltaTime;
									
									this.common.actualNode.transform.Translate(this.velocity*Time.deltaTime, Space.World);
									
									ignoreGround = true;
									break;
							}
						}
						
						if(this.forward_rotation != null)
						{
							
						}
						
						
						if(this.xyz_rotation != null)
						{
							if(Main.mirrorData)
							{
								this.common.actualNode.transform.Rotate(UnityEngine.Mathf.Rad2Deg*Vector3.Reflect(this.xyz_rotation.a,Vector3.right) * Time.deltaTime, Space.World);
							}else{
								this.common.actualNode.transform.Rotate(UnityEngine.Mathf.Rad2Deg*this.xyz_rotation.a * Time.deltaTime, Space.World);
							}
						}
						
						
						if(this.translation != null)
						{
							// Each axis of the velocity moves toward c at |a| per second. With a.x
							// = 2 and c.x = 0, the velocity starts at 2 and reaches 0 after one
							// second.
							this.translation.b.x = Mathf.MoveTowards(this.translation.b.x, this.translation.c.x, Mathf.Abs(this.translation.a.x)*Time.deltaTime);
							this.translation.b.y = Mathf.MoveTowards(this.translation.b.y, this.translation.c.y, Mathf.Abs(this.translation.a.y)*Time.deltaTime);
							this.translation.b.z = Mathf.MoveTowards(this.translation.b.z, this.translation.c.z, Mathf.Abs(this.translation.a.z)*Time.deltaTime);
							
							if(Main.mirrorData)
							{
								this.common.actualNode.transform.Translate(Vector3.Reflect(this.translation.b,Vector3.right) * Time.deltaTime, Space.World);
							}else{
								this.common.actualNode.transform.Translate(this.translation.b * Time.deltaTime, Space.World);
							}
						}
						
						
						if(this.scale != null)
						{
							Vector3 chScale = this.common.actualNode.transform.localScale;
							// Scale grows each second by a fixed point between scale.a and
							// scale.b, chosen by randomB.x.
							chScale += (Vector3.Lerp(this.scale.a,this.scale.b,this.randomB.x) * Time.deltaTime);
							this.common.actualNode.transform.localScale = chScale;
						}
						
						if(!ignoreGround)
						if(this.RaycastCheck(prevPos))
						{
							this.Bounce();
						}
					}
				}
				
				/// <summary>
				/// Ignore gravity and halt motion, etc using this new sequence.
				/// </summary>
				private void Bounce(){
					// Bounce looks up the sequence named by the first bounce entry and starts it
					// through Start, so it only runs if that sequence's activation is Initial.
					if(this.bounce_sequence != null)
					{
						foreach(SeqDef csq in this.common.topParent.sequences)
						{
							if(csq.name == this.bounce_sequence.a)
							{
								csq.Start();
								this.gravity = null;
								this.translation = null;
								this.scale = null;
								this.xyz_rotation = null;
								this.forward_rotation = null;
								break;
							}
						}
					}
				}
				
				/// <summary>
				/// Casts a ray from last frame's position to the current one, over the distance
				/// moved. The node's parent is deactivated during the cast so that the moving
				/// object's own colliders are not hit, then its earlier state is restored. A hit
				/// counts only when the collider belongs to a ZNode whose object has the
				/// altitude_surface flag.
				/// </summary>
				private bool RaycastCheck(Vector3 oldPosition)
				{
					bool bounceTest = false;
					if(this.bounce_sequence != null)
					{
						RaycastHit rh;
						bool ray = false;
						bool prevActiveState = this.common.actualNode.transform.parent.gameObject.activeInHierarchy;
						this.common.actualNode.transform.parent.gameObject.SetActive(false);
						ray = Physics.Raycast(oldPosition, this.common.actualNode.transform.position - oldPosition, out rh, 
							Vector3.Distance(this.common.actualNode.transform.position, oldPosition) );
						
						if(ray)
						{
							ZNodeInstance znx = rh.collider.gameObject.GetComponent<ZNodeInstance>();
							if(znx != null && znx.zNode.object3D != null){
								bounceTest = znx.zNode.object3D.flags.altitude_surface;
							}
						}
						this.common.actualNode.transform.parent.gameObject.SetActive(prevActiveState);
					}
					
					return bounceTest;
				}
			}
			
			public ObjectMotionFromTo object_motion_from_to;
			public class ObjectMotionFromTo{
				public CommonExt common;
				public float run_time;
				
				public class FloatFromTo
				{
					public float from;
					public float to;
					public float delta;
				}
				public FloatFromTo morph;
				
				public class Vec3FromTo
				{
					public Vector3 from;
					public Vector3 to;
					public Vector3 delta;
				}
				
				public Vec3FromTo translate;
				public Vec3FromTo rotate;
				public Vec3FromTo scale;
				
				/// <summary>
				/// Converts Euler degrees to angle and axis, negates the axis z, and converts back.
				/// With mirrorData set, it also negates the resulting z angle. eulerAngles returns
				/// values in the 0 to 360 range, so -10 comes back as 350 before Execute
				/// interpolates per axis.
				/// </summary>
				public static Vector3 EulerHack(Vector3 eulerDegrees)
				{
					float w;
					Vector3 u;
					
					Quaternion.Euler(eulerDegrees).ToAngleAxis(out w, out u);
					u.z *= -1.0f;
					eulerDegrees = Quaternion.AngleAxis(w,u).eulerAngles;
					
					if(Main.mirrorData)
						eulerDegrees.z *= -1.0f;
					
					return eulerDegrees;
				}
				
				/// <summary>
				/// Reflecting across the x axis negates x when mirrorData is set. For example, (1,
				/// 2, 3) becomes (-1, 2, 3).
				/// </summary>
				public static Vector3 VectorHack(Vector3 inputVector)
				{
					if(Main.mirrorData)
						inputVector = Vector3.Reflect(inputVector,Vector3.right);
					
					return inputVector;
				}

				public Vector3 currentRotation,currentTranslation,currentScale;


				/// <summary>
				/// Each part is a [from, to, delta] triple. Rotation values arrive in radians and
				/// are converted to degrees. Only from and to pass through EulerHack, while delta
				/// stays a plain rate. The current values start at from, so the first Execute
				/// begins there.
				/// </summary>
				public static ObjectMotionFromTo FromJson(SimpleJSON.JSONNode data, EventData owner)
				{
					AnimDef.Event.EventData.ObjectMotionFromTo odm = null;
					if(data != null)
					{
						odm = new ObjectMotionFromTo();
						odm.common = new CommonExt(odm);
						odm.common.name = (string)data["node"];
						if(data["run_time"] != null)
						{
							odm.run_time = (float)data["run_time"];
						}
						if(data["morph"] != null)
						{
							odm.morph = new FloatFromTo();
							odm.morph.from = (float)data["morph"][0];
							odm.morph.to = (float)data["morph"][1];
							odm.morph.delta = (float)data["morph"][2];
						}
						if(data["translate"] != null)
						{
							odm.translate = new Vec3FromTo();
							odm.translate.from = (Vector3)data["translate"][0];
							odm.translate.to = (Vector3)data["translate"][1];
							odm.translate.delta = (Vector3)data["translate"][2];
							
							odm.translate.from = VectorHack(odm.translate.from);
							odm.translate.to = VectorHack(odm.translate.to);
							odm.translate.delta = VectorHack(odm.translate.delta);
						}
						if(data["rotate"] != null)
						{
							odm.rotate = new Vec3FromTo();
							odm.rotate.from = (Vector3)data["rotate"][0];
							odm.rotate.to = (Vector3)data["rotate"][1];
							odm.rotate.delta = (Vector3)data["rotate"][2];
							
							odm.rotate.to *= Mathf.Rad2Deg;
							odm.rotate.from *= Mathf.Rad2Deg;
							odm.rotate.delta *= Mathf.Rad2Deg;
							
							odm.rotate.to = EulerHack(odm.rotate.to);
							odm.rotate.from = EulerHack(odm.rotate.from);
						}
						if(data["scale"] != null)
						{
							odm.scale = new Vec3FromTo();
							odm.scale.from = (Vector3)data["scale"][0];
							odm.scale.to = (Vector3)data["scale"][1];
							odm.scale.delta = (Vector3)data["scale"][2];
							
							odm.scale.from = VectorHack(odm.scale.from);
							odm.scale.to = VectorHack(odm.scale.to);
							odm.scale.delta = VectorHack(odm.scale.delta);
						}
						
						
						if(odm.rotate != null)
						{
							odm.currentRotation = new Vector3(	odm.rotate.from.x,
														odm.rotate.from.y,
														odm.rotate.from.z);
						}
						if(odm.translate != null)
						{
							odm.currentTranslation = new Vector3(	odm.translate.from.x,
														odm.translate.from.y,
														odm.translate.from.z);
						}
						if(odm.scale != null)
						{
							odm.currentScale = new Vector3(	odm.scale.from.x,
														odm.scale.from.y,
														odm.scale.from.z);
						}
						
						odm.common.parentData = owner;
					}
					return odm;
				}
				
				/// <summary>
				/// Each axis moves toward its target at |delta| per second and is written to the
				/// local transform. A translation from 0 to 5 with delta 2 arrives after 2.5 s,
				/// provided run_time keeps the event running that long.
				/// </summary>
				public void Execute(){
					if(this.translate != null)
					{
						this.currentTranslation.x = Mathf.MoveTowards(this.currentTranslation.x, this.translate.to.x, Mathf.Abs(this.translate.delta.x)*Time.deltaTime);
						this.currentTranslation.y = Mathf.MoveTowards(this.currentTranslation.y, this.translate.to.y, Mathf.Abs(this.translate.delta.y)*Time.deltaTime);
						this.currentTranslation.z = Mathf.MoveTowards(this.currentTranslation.z, this.translate.to.z, Mathf.Abs(this.translate.delta.z)*Time.deltaTime);
						if(this.common.actualNode != null)
							this.common.actualNode.transform.localPosition = this.currentTranslation;
					}
					
					if(this.scale != null)
					{
						this.currentScale.x = Mathf.MoveTowards(this.currentScale.x, this.scale.to.x, Mathf.Abs(this.scale.delta.x)*Time.deltaTime);
						this.currentScale.y = Mathf.MoveTowards(this.currentScale.y, this.scale.to.y, Mathf.Abs(this.scale.delta.y)*Time.deltaTime);
						this.currentScale.z = Mathf.MoveTowards(this.currentScale.z, this.scale.to.z, Mathf.Abs(this.scale.delta.z)*Time.deltaTime);
						if(this.common.actualNode != null)
							this.common.actualNode.transform.localScale = this.currentScale;
					}
					
					if(this.rotate != null)
					{
						this.currentRotation.x = Mathf.MoveTowards(this.currentRotation.x, this.rotate.to.x, Mathf.Abs(this.rotate.delta.x)*Time.deltaTime);
						this.currentRotation.y = Mathf.MoveTowards(this.currentRotation.y, this.rotate.to.y, Mathf.Abs(this.rotate.delta.y)*Time.deltaTime);
						this.currentRotation.z = Mathf.MoveTowards(this.currentRotation.z, this.rotate.to.z, Mathf.Abs(this.rotate.delta.z)*Time.deltaTime);
						
						if(this.common.actualNode != null)
							this.common.actualNode.transform.localEulerAngles = this.currentRotation;
					}
				}
				
			}
			
			public ObjectMotionSIScript object_motion_si_script;
			public class ObjectMotionSIScript
			{
				public class ObjectMotionSiFrame
				{
					public float start_time;
					public float end_time;
					public ZTranslation translation;
					public ZRotation rotation;
					public ZScale scale;
				}
				
				public class ZTranslation
				{
					public Vector3 value{get;set;}
					public string unk{get;set;}
				}
				public class ZRotation
				{
					public Quaternion value{get;set;}
					public string unk{get;set;}
				}
				public class ZScale
				{
					public Vector3 value{get;set;}
					public string unk{get;set;}
				}
				
				public string node;
				public ObjectMotionSiFrame[] frames;
			}
			
			public ObjectConnector object_connector;
			public class ObjectConnector
			{
				public string node;
				public string from_node;
				public string to_node;
				public Vector3 from_pos;
				public Vector3 to_pos;
				public Vector3 max_length;
			}
			
			public CallObjectConnector call_object_connector;
			public class CallObjectConnector
			{
				public string node;
				public string from_node;
				public string to_node;
				public Vector3 to_pos;
			}
			
			public ObjectActiveState object_active_state;
			public class ObjectActiveState{
				public CommonExt common;
				
				public bool state;
				
				public static ObjectActiveState FromJson(SimpleJSON.JSONNode data, EventData owner)
				{
					AnimDef.Event.EventData.ObjectActiveState odas = null;
					if(data != null)
					{
						odas = new ObjectActiveState();
						odas.common = new CommonExt(odas);
						odas.common.name = (string)data["node"];
						odas.state = (bool)data["state"];
						odas.common.parentData = owner;
					}
					return odas;
				}
				
				/// <summary>
				/// Shows or hides the named node. Later actions on the same node still resolve it,
				/// because actualNode keeps a cached reference.
				/// </summary>
				public void Execute(){
					if(this.common.actualNode != null)
					{
						this.common.actualNode.SetActive(this.state);
					}
				}
			}
			
			public ObjectScaleState object_scale_state;
			public class ObjectScaleState{
				public CommonExt common;
				
				public Vector3 scale;
				
				public static ObjectScaleState FromJson(SimpleJSON.JSONNode data, EventData owner)
				{
					AnimDef.Event.EventData.ObjectScaleState dOSS = null;
					if(data != null)
					{
						dOSS = new ObjectScaleState();
						dOSS.common = new CommonExt(dOSS);
						dOSS.common.name = (string)data["node"];
						dOSS.scale = (Vector3)data["scale"];
						dOSS.common.parentData = owner;
					}
					return dOSS;
				}
				
				public void Execute(){
					if(this.common.actualNode != null)
					{
						this.common.actualNode.transform.localScale = this.scale;
					}
				}
			}
			
			/// <summary>
			/// Shared helper for the actions: it holds the target name and finds the owning
			/// animation and the target GameObject.
			/// </summary>
			public class CommonExt
			{
				public CommonExt(object owner)
				{
					this.obj = owner;
				}
				
				public EventData parentData{get;set;}
				public object obj{get;set;}
				public string name;
				
				public enum OnList
				{
					Nodes, Lights
				}
				public OnList onList;
				
				GameObject _overrideNode,_actualNode;
				/// <summary>
				/// For Nodes, the first bound entry in nodes with a matching name is cached. When
				/// the animation has overrideNodes, the search uses those GameObjects by name
				/// instead, in a separate cache. For Lights, an unbound entry gets an empty node
				/// created under the world's first node. A cached object that Unity has destroyed
				/// compares equal to null, so it is searched for again.
				/// </summary>
				public GameObject actualNode
				{
					get{
						if(this.onList == OnList.Nodes)
						{
							if(this.topParent != null)
							{
								if(this.topParent.overrideNodes == null)
								{
									if(this._actualNode == null)
									{
										foreach(AnimDef.NamePtr xp in this.topParent.nodes)
										{
											if(xp.node != null && xp.name == this.name)
											{
												this._actualNode = xp.node.unityOb;
												break;
											}
										}
									}
									this._overrideNode = null;
									return this._actualNode;
								}else{
									if(this._overrideNode == null)
									{
										foreach(GameObject xp in this.topParent.overrideNodes)
										{
											if(xp.name == this.name)
											{
												this._overrideNode = xp;
												break;
											}
										}
									}
									return this._overrideNode;
								}
							}else{
								this._actualNode = null;
							}
							return null;
						}else if(this.onList == OnList.Lights){
							if(this._actualNode == null)
							{
								if(this.topParent != null)
								{
									if(this.topParent.lights != null)
									{
										foreach(AnimDef.NamePtr xp in this.topParent.lights)
										{
											if(xp.name == this.name)
											{
												if(xp.node == null)
												{
													ZEmpty empty = new ZEmpty();
													empty.name = xp.name;
													empty.parent = -1;
													
													ZNode zn = new ZNode();
													zn.abstractNodeType = ZNode.NodeType.Empty;
													zn.obj = empty;
													zn.name = xp.name;
													
													zn.unityOb = new GameObject(zn.name);
													zn.unityOb.AddComponent<ZNodeInstance>().zNode = zn;
													zn.unityOb.AddComponent<ZAnimDefRefNode>().parentAnimDef = this.topParent;
												
													xp.node = zn;
													zn.unityOb.transform.SetParent(Main.reader.world.nodes[0].unityOb.transform);
												}
												this._actualNode = xp.node.unityOb;
												break;
											}
										}
									}else{
										return this._actualNode;
									}
								}else{
									return this._actualNode;
								}
							}
							return this._actualNode;
						}
						else{
							return this._actualNode;
						}
					}
				}
				
				/// <summary>
				/// Walks EventData, Event, SeqDef and AnimDef, and returns null if any link is
				/// missing, as for ObjectMotion while it is still parsing.
				/// </summary>
				public AnimDef topParent{
					get{
						AnimDef ad = null;
						if(this.parentData != null && this.parentData.ownerEvent != null 
							&& this.parentData.ownerEvent.owner != null && this.parentData.ownerEvent.owner.owner != null)
						{
							ad = this.parentData.ownerEvent.owner.owner;
						}
						return ad;
					}
				}
				
				SeqDef _sequence;
				public SeqDef sequence
				{
					get{
						if(this._sequence == null){
							if(this.parentData != null && this.parentData.ownerEvent != null)
							{
								this._sequence = this.parentData.ownerEvent.owner;
							}
						}
						return this._sequence;
					}
				}
				
				bool _loopChecked,_loop;
				/// <summary>
				/// Checked once. It is true if any top-level event of the sequence has a Loop. The
				/// result is cached even when the sequence could not be found yet.
				/// </summary>
				public bool loop
				{
					get{
						if(!this._loopChecked)
						{
							if(this.sequence != null)
							{
								foreach(Event e in this.sequence.events)
								{
									if(e.data.loop != null)
									{
										this._loop = true;
										break;
									}
								}
							}
							this._loopChecked = true;
						}
						return this._loop;
					}
				}
			}
			
			public StopAnimation stopAnimation;
			public class StopAnimation{
				public CommonExt common;
				
				public string name;
				
				/// <summary>
				/// Queued for Recache, because the target animation may be read from a later file.
				/// </summary>
				public static StopAnimation FromJson(SimpleJSON.JSONNode data, EventData owner)
				{
					AnimDef.Event.EventData.StopAnimation dinv = null;
					if(data != null)
					{
						dinv = new StopAnimation();
						dinv.common = new CommonExt(dinv);
						dinv.common.parentData = owner;
						
						dinv.name = (string)data["name"];
						Main.reader.fineTuneCallAnimEvents.AddLast(dinv);
					}
					return dinv;
				}
				
				public AnimDef cachedAnimDef;

				public void Recache(){
					if(this.name != null){
						foreach(AnimDef ccA in Main.reader.world.worldAnimation)
						{
							if(ccA.anim_name != null && ccA.anim_name.name == this.name)
							{
								this.cachedAnimDef = ccA;
								break;
							}
						}
					}
				}
				
				/// <summary>
				/// Stops every sequence of the target animation. Nothing happens if the name did
				/// not resolve.
				/// </summary>
				public void Execute()
				{
					if(this.cachedAnimDef != null)
					{
						this.cachedAnimDef.Stop();
					}
				}
			}
			
			public ResetAnimation resetAnimation;
			public class ResetAnimation{
				public CommonExt common;
				
				public AnimDef cachedAnimDef;
				public string name;
				
				public static ResetAnimation FromJson(SimpleJSON.JSONNode data, EventData owner)
				{
					AnimDef.Event.EventData.ResetAnimation dinv = null;
					if(data != null)
					{
						dinv = new ResetAnimation();
						dinv.common = new CommonExt(dinv);
						dinv.common.parentData = owner;
						
						dinv.name = (string)data["name"];
						Main.reader.fineTuneCallAnimEvents.AddLast(dinv);
					}
					return dinv;
				}
				
				public void Recache(){
					if(this.name != null){
						foreach(AnimDef ccA in Main.reader.world.worldAnimation)
						{
							if(ccA.anim_name != null && ccA.anim_name.name == this.name)
							{
								this.cachedAnimDef = ccA;
								break;
							}
						}
					}
				}
				
				public void Execute()
				{
					if(this.cachedAnimDef != null)
					{
						Debug.LogError("resetting...  " +cachedAnimDef.anim_name.name + " from " + this.common.sequence.name + " on " + this.common.topParent.file_name);
					}
				}
			}
			
			public InvalidateAnimation invalidateAnimation;
			public class InvalidateAnimation{
				public CommonExt common;
				
				public AnimDef cachedAnimDef;
				public string name;
				
				public static InvalidateAnimation FromJson(SimpleJSON.JSONNode data, EventData owner)
				{
					AnimDef.Event.EventData.InvalidateAnimation dinv = null;
					if(data != null)
					{
						dinv = new InvalidateAnimation();
						dinv.common = new CommonExt(dinv);
						dinv.common.parentData = owner;
						
						dinv.name = (string)data["name"];
						Main.reader.fineTuneCallAnimEvents.AddLast(dinv);
					}
					return dinv;
				}
				
				public void Recache(){
					if(this.name != null){
						foreach(AnimDef ccA in Main.reader.world.worldAnimation)
						{
							if(ccA.anim_name != null && ccA.anim_name.name == this.name)
							{
								this.cachedAnimDef = ccA;
								break;
							}
						}
					}
				}
				
				/// <summary>
				/// Marks the target animation, its reset sequence and every one of its sequences as
				/// Invalid. ReInit, Start and CallAllEventsOfType then no longer match them when
				/// they are called with real kinds. StartAny ignores activation, so a CallSequence
				/// can still run them.
				/// </summary>
				public void Execute()
				{
					if(this.cachedAnimDef != null)
					{
						this.cachedAnimDef.activation = AnimActivation.Invalid;
						if(this.cachedAnimDef.reset_sequence != null)
						{
							this.cachedAnimDef.reset_sequence.activation = SeqActivation.Invalid;
						}
						if(this.cachedAnimDef.sequences != null)
						foreach(SeqDef ccSa in this.cachedAnimDef.sequences)
						{
							ccSa.activation = SeqActivation.Invalid;
						}
					}
				}
			}
			
			public FogState fog_state;
			public class FogState{
				public EventData owner;
				
				public AnimDef topParent{
					get{
						AnimDef ad = null;
						if(this.owner != null && this.owner.ownerEvent != null 
							&& this.owner.ownerEvent.owner != null && this.owner.ownerEvent.owner.owner != null)
						{
							ad = this.owner.ownerEvent.owner.owner;
						}
						return ad;
					}
				}
				
				public string name;
				
				public enum FogType
				{
					Off = 0,
					Linear = 1,
					Exponential = 2
				}
				public FogType fog_type;
				
				public Vector3 color;
				
				public Vector2 altitude;
				public Vector2 range;
				
				/// <summary>
				/// color, altitude and range must be arrays, because their elements are read
				/// without checks. A fog_type that fails to parse stays Off.
				/// </summary>
				public static FogState FromJson(SimpleJSON.JSONNode data, EventData owner)
				{
					AnimDef.Event.EventData.FogState s = null;
					
					if(data != null)
					{
						s = new FogState();
						s.name = (string)data["name"];
						
						try{s.fog_type = (FogType) Enum.Parse(typeof(FogType), (string)data["fog_type"]);}catch{}
						
						s.color = new Vector3((float)data["color"][0],(float)data["color"][1],(float)data["color"][2]);
						
						s.altitude = new Vector2((float)data["altitude"][0],(float)data["altitude"][1]);
						s.range = new Vector2((float)data["range"][0],(float)data["range"][1]);
						
						s.owner = owner;
					}
					
					return s;
				}
				
				/// <summary>
				/// Sets global shader values. range.x is the fog start distance and range.y the end
				/// distance.
				/// </summary>
				public void Execute()
				{
					Shader.SetGlobalColor("_FogColor", new Color(this.color.x,this.color.y,this.color.z,1.0f));
					Shader.SetGlobalFloat("_FogStart", this.range.x);
					Shader.SetGlobalFloat("_FogEnd", this.range.y);
				}
			}
			
			/// <summary>
			/// If this exists, the animation doesn't end until the count is reached. 
			/// </summary>
			public Loop loop;
			public class Loop
			{
				public CommonExt common;
				
				public int start;
				public int loop_count;
				public int maxLoopCount;
				
				/// <summary>
				/// maxLoopCount records the count as read. NextEvent decrements loop_count on this
				/// same object each time it wraps.
				/// </summary>
				public static Loop FromJson(SimpleJSON.JSONNode data, EventData owner)
				{
					AnimDef.Event.EventData.Loop l = null;
					if(data != null)
					{
						l = new Loop();
						l.common = new CommonExt(l){parentData=owner};
						
						if(data["start"] != null)
						{
							l.start = (int)data["start"];
						}
						if(data["loop_count"] != null)
						{
							l.loop_count = (int)data["loop_count"];
							l.maxLoopCount = l.loop_count;
						}
					}
					return l;
				}
				
				public void Execute()
				{
					
				}
			}
			
			public class If
			{
				public CommonExt common;
				
				public float RandomWeight;
				public float playerRange;
				public int AnimationLod;
				public bool HwRender;
				public bool PlayerFirstPerson;

				public ConditionType conditionType;
				public enum ConditionType
				{
					RandomWeight = 0,
					PlayerRange,
					AnimationLod,
					HwRender,
					PlayerFirstPerson
				}
				
				LinkedList<Elseif> _elseIfs;
				public LinkedList<Elseif> elseIfs
				{
					get{
						if(_elseIfs == null){
							_elseIfs = new LinkedList<Elseif>();
						}
						return _elseIfs;
					}
				}
				
				public class Else
				{
					LinkedList<Event> _events;
					public LinkedList<Event> events
					{
						get{
							if(_events == null)
								_events = new LinkedList<Event>();
							return _events;
						}
					}
				}
				Else _finalElse;
				public Else finalElse
				{
					get{
						if(_finalElse == null)
						{
							_finalElse = new Else();
						}
						return _finalElse;
					}
				}
				
				public class Elseif{
					If _ifC;
					public If ifC
					{
						get{
							if(_ifC == null)
							{
								_ifC = new If();
							}
							return _ifC;
						}
					}
				}
				
				LinkedList<Event> _events;
				public LinkedList<Event> events
				{
					get{
						if(_events == null)
						{
							_events = new LinkedList<Event>();
						}
						return _events;
					}
				}
				
				/// <summary>
				/// For RandomWeight, the branch is taken when a draw in [0, 1] is at or above the
				/// weight, so a weight of 0.25 gives about a 75% chance. PlayerRange compares the
				/// player mech's distance to this animation's main node and is false when either is
				/// missing. HwRender and AnimationLod always take the branch. The chosen list runs
				/// entirely within this frame.
				/// </summary>
				public void Execute()
				{
					bool decision = false;
					switch(this.conditionType)
					{
						case ConditionType.RandomWeight:
							if(UnityEngine.Random.Range(0.0f,1.0f) >= this.RandomWeight)
								decision = true;
							break;
						case ConditionType.PlayerFirstPerson:
							if(Main.reader.playerMech != null){
								decision = Main.reader.playerMech.cameraMode == Mech.CameraMode.First;
							}
					    	break;
						case ConditionType.PlayerRange:
							if(this.common.topParent.mainManagerNode != null)
							if(Main.reader.playerMech != null)
							{
								decision = Vector3.Distance(Main.reader.playerMech.mNode.transform.position, this.common.topParent.mainManagerNode.unityOb.transform.position) <= this.playerRange;
							}
							break;
						case ConditionType.HwRender:
							//just always say yes.
							decision = true;
							break;
						case ConditionType.AnimationLod:
							decision = true;
							break;
					}
					
					if(decision)
					{
						foreach(AnimDef.Event ve in this.events)
						{
							ve.ExecuteEventData();
						}
					}else{
						foreach(AnimDef.Event ve in this.finalElse.events)
						{
							ve.ExecuteEventData();
						}
					}
				}
			}
			
			public If IfC;
			public If.Else elseC;
			public If.Elseif elifC;
			
			/// <summary>
			/// Demarcate the end of an if block. Nothing to do.
			/// </summary>
			public class Endif{
				
			}
			public Endif endifC;
			
			public CallAnimation call_animation;
			public class CallAnimation{
				public CommonExt common;
				
				public string name;
				public bool wait_for_completion;
				public Parameters parameters;
				
				/// <summary>
				/// wait_for_completion makes SeqDef.Execute hold this event until the called
				/// animation has no pending sequences. The optional AtNode's name setter resolves a
				/// node of the calling animation immediately.
				/// </summary>
				public static CallAnimation FromJson(SimpleJSON.JSONNode data, EventData owner)
				{
					AnimDef.Event.EventData.CallAnimation dca = null;
					if(data != null)
					{
						dca = new CallAnimation();
						dca.common = new CommonExt(dca){parentData=owner};
						dca.name = (string)data["name"];
						try{dca.wait_for_completion = (bool)data["wait_for_completion"];}catch{}
						
						if(data["parameters"] != null)
						{
							dca.parameters = new Parameters();
							if(data["parameters"]["AtNode"] != null)
							{
								dca.parameters.atNode = new Parameters.AtNode(dca.common.topParent);
								dca.parameters.atNode.name = (string)data["parameters"]["AtNode"][0];
								try{dca.parameters.atNode.translation = (Vector3)data["parameters"]["AtNode"][1];}catch{}
							}
						}
						
						if(data["wait_for_completion"] != null)
						{
							dca.wait_for_completion = (bool)data["wait_for_completion"];
						}
						
						Main.reader.fineTuneCallAnimEvents.AddLast(dca);
					}
					return dca;
				}
				
				public AnimDef cachedAnimDef;

				public void Recache(){
					if(this.name != null){
						foreach(AnimDef ccA in Main.reader.world.worldAnimation)
						{
							if(ccA.anim_name != null && ccA.anim_name.name == this.name)
							{
								this.cachedAnimDef = ccA;
								break;
							}
						}
					}
				}
				
				/// <summary>
				/// Can move the target's main node to the anchor node, then calls Start, which runs
				/// only the target's Initial sequences.
				/// </summary>
				public void Execute()
				{
					if(this.cachedAnimDef != null)
					{
						if(this.cachedAnimDef.mainManagerNode != null && this.parameters != null && this.parameters.atNode != null && this.parameters.atNode.ptr != null)
						{
							this.cachedAnimDef.mainManagerNode.unityOb.transform.position = this.parameters.atNode.ptr.node.unityOb.transform.position;
						}
						
						this.cachedAnimDef.Start();
					}
				}
			}
			
			
			
			public ObjectTranslateState object_translate_state;
			public class ObjectTranslateState{
				public CommonExt common;
				
				public Vector3 translate;
				public string at_node;
				
				public static ObjectTranslateState FromJson(SimpleJSON.JSONNode data, EventData owner)
				{
					AnimDef.Event.EventData.ObjectTranslateState otlat = null;
					if(data != null)
					{
						otlat = new ObjectTranslateState();
						otlat.common = new CommonExt(otlat);
						otlat.common.parentData = owner;
						otlat.common.name = (string)data["node"];
						
						otlat.translate = (Vector3)data["translate"];
					}
					return otlat;
				}
				
				/// <summary>
				/// Sets the node's world position directly instead of moving it by an offset.
				/// </summary>
				public void Execute()
				{
					if(this.common.actualNode != null)
					{
						this.common.actualNode.transform.position = this.translate;
					}
				}
			}
			
			public ObjectRotateState object_rotate_state;
			public class ObjectRotateState{
				
				public class RotateState{
					public enum RotateStateType{
						Absolute = 0,
						AtNodeXYZ,
						AtNodeMatrix
					}
					
					public RotateStateType rotateState;
					public Vector3 absolute;
					public int atNodeXYZ;
					public int atNodeMatrix;
				}
				
				public string node;
				public RotateState rotate;
				
			}
			
			public ObjectAddChild object_add_child;
			public class ObjectAddChild{
				CommonExt common;
				
				public NamePtr parent;
				public NamePtr child;
				
				/// <summary>
				/// The parent and child entries are found by name at parse time. Their scene nodes
				/// are read only in Execute, so bindings made later are still used.
				/// </summary>
				public static ObjectAddChild FromJson(SimpleJSON.JSONNode data, EventData owner)
				{
					ObjectAddChild onc = null;
					if(data != null)
					{
						onc = new ObjectAddChild();
						onc.common = new CommonExt(onc);
						onc.common.parentData = owner;
						
						if(data["parent"] != null)
						{
							string s = (string)data["parent"];
							foreach(AnimDef.NamePtr np in onc.common.topParent.nodes)
							{
								if(np.name == s)
								{
									onc.parent = np;
									break;
								}
							}
						}
						
						if(data["child"] != null)
						{
							string s = (string)data["child"];
							foreach(AnimDef.NamePtr np in onc.common.topParent.nodes)
							{
								if(np.name == s)
								{
									onc.child = np;
									break;
								}
							}
						}
					}
					return onc;
				}
				
				/// <summary>
				/// Reparents the child under the parent and resets its local position, rotation and
				/// scale, so it sits exactly on the parent.
				/// </summary>
				public void Execute()
				{
					if(this.parent != null && this.child != null && this.parent != this.child && this.parent.node != null && this.child.node != null){						
						this.child.node.unityOb.transform.SetParent(this.parent.node.unityOb.transform);
						this.child.node.unityOb.transform.localPosition = Vector3.zero;
						this.child.node.unityOb.transform.localRotation = Quaternion.identity;
						this.child.node.unityOb.transform.localScale = Vector3.one;
					}
				}
			}
			
			public CallSequence callSequence;
			public class CallSequence{
				public CommonExt common;
				
				public string name;
				
				public static CallSequence FromJson(SimpleJSON.JSONNode data, AnimDef.Event.EventData owner)
				{
					CallSequence css = null;
					if(data != null)
					{
						css = new CallSequence();
						css.common = new CommonExt(css);
						css.common.parentData = owner;
						css.name = (string)data["name"];
					}
					return css;
				}
				
				/// <summary>
				/// Starts every sequence of the same animation that has this name, whatever their
				/// activation, and repeats StartAny's prerequisite handling for each.
				/// </summary>
				public void Execute(){
					if(this.common != null && this.name != null)
					{
						foreach(SeqDef ccA in this.common.topParent.sequences)
						{
							if(ccA.name == this.name)
							{
								ccA.StartAny();
							}
						}
					}
				}
			}
			
			public StopSequence stopSequence;
			public class StopSequence{
				public CommonExt common;		
				
				public string name;	
				
				public static StopSequence FromJson(SimpleJSON.JSONNode data, AnimDef.Event.EventData owner)
				{
					AnimDef.Event.EventData.StopSequence sss = null;
					if(data != null)
					{
						sss = new StopSequence();
						sss.common = new CommonExt(sss);
						sss.common.parentData = owner;
						sss.name = (string)data["name"];
					}
					return sss;
				}
				
				/// <summary>
				/// Stops every same-named sequence of the owning animation through SeqDef.Stop.
				/// </summary>
				public void Execute(){
					foreach(SeqDef ccA in this.common.topParent.sequences)
					{
						if(ccA.name == this.name)
						{
							ccA.Stop();
						}
					}
				}
			}

			public ObjectOpacityFromTo object_opacity_from_to;
			public class ObjectOpacityFromTo{
				public CommonExt common;
				
				public string node;
				
				public class FloatInt{
					public float f;
					public int i;
				}
				
				public FloatInt opacity_from;
				public FloatInt opacity_to;
				
				public float runtime,_runtime;
				
				public static ObjectOpacityFromTo FromJson(SimpleJSON.JSONNode data, EventData owner)
				{
					AnimDef.Event.EventData.ObjectOpacityFromTo dOF = null;
					if(data != null)
					{
						dOF = new ObjectOpacityFromTo();
						dOF.common = new CommonExt(dOF);
						dOF.common.parentData = owner;
						
						dOF.common.name = (string)data["node"];
						
						if(data["opacity_from"] != null)
						{
							dOF.opacity_from = new FloatInt();
							dOF.opacity_from.f = (float)data["opacity_from"][0];
						}
						if(data["opacity_to"] != null)
						{
							dOF.opacity_to = new FloatInt();
							dOF.opacity_to.f = (float)data["opacity_to"][0];
						}
						
						if(data["runtime"] != null)
						{
							dOF.runtime = (float)data["runtime"];
						}
					}
					return dOF;
				}
				
				/// <summary>
				/// _runtime climbs toward runtime by deltaTime on each call, and alpha is
				/// interpolated by their ratio. With runtime 2 and opacity going from 1 to 0, alpha
				/// is 0.75 after 0.5 s. A runtime of 0 jumps straight to opacity_to.
				/// </summary>
				public void Execute()
				{
					if(this.common.actualNode != null)
					{
						this._runtime = Mathf.MoveTowards(this._runtime,this.runtime,Time.deltaTime);
						
						MeshRenderer mr = this.common.actualNode.GetComponent<MeshRenderer>();
						if(this.opacity_to != null && this.opacity_from != null && mr != null){
							//very slow but functional solution
							foreach(Material matp in mr.materials)
							{
								matp.color = new Color(matp.color.r,matp.color.g,matp.color.b,
									Mathf.Lerp(this.opacity_from.f,this.opacity_to.f,(this.runtime > 0.0f) ? this._runtime/this.runtime : 1.0f));
							}	
						}
					}
				}
			}
			
			public ObjectOpacityState object_opacity_state;
			public class ObjectOpacityState{
				public CommonExt common;
				
				public bool is_set;
				public bool state;
				public float opacity;
				
				public static ObjectOpacityState FromJson(SimpleJSON.JSONNode data, EventData owner)
				{
					AnimDef.Event.EventData.ObjectOpacityState dOOS = null;
					if(data != null)
					{
						dOOS = new ObjectOpacityState();
						dOOS.common = new CommonExt(dOOS);
						dOOS.common.parentData = owner;
						dOOS.common.name = (string)data["node"];
						dOOS.opacity = (float)data["opacity"];
					}
					return dOOS;
				}
				
				/// <summary>
				/// Sets a fixed alpha only on materials that expose _Color, keeping their RGB.
				/// </summary>
				public void Execute()
				{
					if(this.common.actualNode != null)
					{
						MeshRenderer mr = this.common.actualNode.GetComponent<MeshRenderer>();
						if(mr != null){
							//very slow but functional solution
							foreach(Material matp in mr.materials)
							{
								if(matp.HasProperty("_Color"))
								{
									matp.color = new Color(matp.color.r,matp.color.g,matp.color.b,opacity);
								}
							}
						}
					}
				}
			}
		}
	
		public StartOffsetVar start;
	}
	
	public class Parameters
	{
		public class AtNode
		{
			public AnimDef parentAnimDef;
			
			public NamePtr ptr;
			
			string _name;
			/// <summary>
			/// Setting an empty string clears ptr. Any other value picks the first entry whose
			/// bound ZNode has that name. Unbound entries are skipped, and when nothing matches,
			/// the previous ptr stays.
			/// </summary>
			public string name
			{
				get{
					return this._name;
				}
				set{
					if(value != this._name)
					{
						if(value == String.Empty)
						{
							this.ptr = null;
						}else{
							if(this.parentAnimDef != null)
							if(this.parentAnimDef.nodes != null)
							for(int i = 0; i < this.parentAnimDef.nodes.Length; i++)
							{
								if(this.parentAnimDef.nodes[i].node != null && this.parentAnimDef.nodes[i].node.name == value)
								{
									this.ptr = this.parentAnimDef.nodes[i];
									break;
								}
							}
						}
					}
					this._name = value;
				}
			}
			
			public Vector3 translation,vecB;
			public AtNode(AnimDef parent)
			{
				this.parentAnimDef = parent;
			}
		}
		public AtNode atNode;
		
		public class WithNode
		{
			public string str;
			public Vector3 vecA;
		}
		public WithNode withNode;
		
		public string TargetNode;
	}
	
	
	/*Compiled Animation Structures*/
	public SimpleJSON.JSONNode rawJsonData;
	
	[TextArea]
	public string rawJsonString;
		
	public bool auto_reset_node_states = true;
	
	public string topNodeName;
	
	public NamePad anim_name;
	public NamePad anim_root;
	
	public string file_name;
	
	public AnimActivation activation;
	
	public Execution execution;
	
	public bool network_log;
	
	public bool save_log;
	public bool proximity_damage = true;
	public bool has_callbacks;
	
	public float reset_time;
	public float health;
	
	public int activ_prereq_min_to_satisfy;
	
	public NamePad[] objects;
	public NamePtr[] nodes;
	
	
	/// <summary>
	/// When set, CommonExt resolves action targets by GameObject name in this array instead of in
	/// nodes.
	/// </summary>
	public GameObject[] overrideNodes;
	
	public NamePtr[] lights;
	public NamePtrFlags[] puffers;
	public NamePtr[] dynamic_sounds;
	public NamePad[] static_sounds;
	public ActivationPrereq[] activ_prereqs;
	public NamePad[] anim_refs;
	
	public SeqDef reset_sequence;
	
	public SeqDef[] sequences;
	
	public ZNode mainManagerNode;
	
	/// <summary>
	/// Created by ReadFromJson only when a matching scene node is found. Without it, sequences
	/// cannot start.
	/// </summary>
	public ZAnimDefInstance defInstance;
	
	/// <summary>
	/// False only when some resolved prerequisite has not run yet. An unresolved or missing
	/// prerequisite list counts as ready.
	/// </summary>
	public bool prereqReady{
		get{
			if(this.activ_prereqs != null)
			{
				bool ret = true;
				
				foreach(ActivationPrereq accx in this.activ_prereqs)
				{
					if(accx.cachedPrereq != null){
						if(!accx.cachedPrereq.ranAtLeastOnce)
						{
							ret = false;
							break;
						}
					}
				}
				
				return ret;
			}
			return true;
		}
	}
	
	public bool ranAtLeastOnce;
	
	/// <summary>
	/// Returns null unless both anim_name and anim_root are present. Nodes are bound to scene
	/// objects before the sequences are parsed, because sound, light and child actions look up
	/// those bindings while they parse.
	/// </summary>
	public static AnimDef ReadFromJson(SimpleJSON.JSONNode data, GameObject overrideObject = null)
	{
		AnimDef retn = null;
		if(data != null && data["anim_name"] != null && data["anim_root"] != null)
		{
			retn = new AnimDef();
			retn.rawJsonData = data;
			retn.rawJsonString = data.ToString();
			
			retn.anim_name = AnimDef.NamePad.FromJson( data["anim_name"]);
			retn.topNodeName = (string)data["name"];
			
			retn.file_name = (string)data["file_name"];
			if(data["health"] != null)
			{
				retn.health = (float)data["health"];
			}
			
			if(data["reset_time"] != null)
			{
				retn.reset_time = (float)data["reset_time"];
			}
			
			if(data["anim_root"] != null)
			{
				retn.anim_root = new NamePad();
				retn.anim_root.name = (string)data["anim_root"]["name"];
			}
			
			try{
				retn.activation = (AnimActivation) Enum.Parse(typeof(AnimActivation),(string)data["activation"]);
			}catch{
			}
			if(data["activ_prereqs"] != null)
			{
				retn.activ_prereqs = AnimDef.ActivationPrereq.FromJson( data["activ_prereqs"]);
			}
			
			retn.nodes = AnimDef.NamePtr.FromJson( data["nodes"]);
			retn.lights = AnimDef.NamePtr.FromJson( data["lights"]);
			
			retn.objects = AnimDef.NamePad.FromJsonArray( data["objects"]);
			retn.static_sounds = AnimDef.NamePad.FromJsonArray( data["static_sounds"]);
			
			if(data["execution"] != null)
			{
				retn.execution = new Execution();
				if(data["execution"]["ByRange"] != null)
				{
					retn.execution.ByRange = (Vector2)data["execution"]["ByRange"];
					retn.execution.execType = Execution.ExecType.ByRange;
				}
				else
				if(data["execution"]["ByZone"] != null)
				{
					retn.execution.ByZone = (int)data["execution"]["ByZone"];
					retn.execution.execType = Execution.ExecType.ByZone;
				}
				else
				{
					retn.execution.execType = Execution.ExecType.None;
				}
			}
			
			//throw this in if the world is loaded
			if(Main.reader != null)
			{
				ZNode animNode = null;
				int animNodePointer = 0;
				if(retn.anim_name != null){
					char[] ct = new char[]{'#'};
					// A suffix after '#' chooses among scene nodes with the same name. "door#2"
					// selects the third ZNode named topNodeName that has a GameObject. A missing
					// or non-numeric suffix gives 0, the first such node.
					string[] strArray = retn.anim_name.name.Split(ct,2);
					if(strArray.Length == 2){
						int.TryParse(strArray[1],out animNodePointer);
					}
				}
				
				int ctr = 0;
				foreach(ZNode zni in Main.reader.world.nodes)
				{
					if(zni.unityOb != null && 
						(retn.topNodeName == zni.name))
					{
						if(ctr == animNodePointer){
							animNode = zni;
							break;
						}else{
							ctr++;
						}
					}
				}
				if(animNode != null)
				{
					retn.defInstance = animNode.unityOb.AddComponent<ZAnimDefInstance>();
					retn.defInstance.def = retn;
					retn.mainManagerNode = animNode;
				}
				
				if(retn.nodes != null)
				{
					// Each named node is the animation node itself, or a descendant found by name
					// that carries a ZNodeInstance. That descendant is also registered as
					// referencing this animation.
					foreach(AnimDef.NamePtr cn in retn.nodes)
					{	
						if(animNode != null)
						{
							if(animNode.name == cn.name)
							{
								cn.node = animNode;
							}else
							{
								Transform t = Main.FindByName(animNode.unityOb.transform,cn.name);
								if(t != null){
									ZNodeInstance zni = t.gameObject.GetComponent<ZNodeInstance>();
									if(zni != null)
									{
										cn.node = zni.zNode;
										ZAnimDefRefNode.AddRef(t.gameObject, retn);
									}
								}
							}
						}
					}
				}
			}
			
			retn.reset_sequence = AnimDef.SeqDef.FromJsonNode(data["reset_sequence"], retn);
			
			SimpleJSON.JSONNode jSequences = data["sequences"];
			if(jSequences != null)
			{
				// Slots for sequences that fail to parse stay null in the array.
				retn.sequences = new SeqDef[jSequences.Count];
				
				for(int i = 0; i < retn.sequences.Length; i++)
				{
					retn.sequences[i] = AnimDef.SeqDef.FromJsonNode(jSequences[i], retn);
				}
			}
		}
		return retn;
	}
	
	
	
	/// <summary>
	/// Parses each data block except manifest.json, and keeps only the blocks that yield an
	/// AnimDef. A null input gives null.
	/// </summary>
	public static AnimDef[] ReadAllAnimFiles(RawDataBlock[] dataBlock)
	{
		AnimDef[] fnReturn = null;
		if(dataBlock != null)
		{
			LinkedList<AnimDef> localValues = new LinkedList<AnimDef>();
			
			foreach(RawDataBlock rdb in dataBlock)
			{
        		if (rdb.fileName != "manifest.json")
				{
					SimpleJSON.JSONNode json = null;
					json = SimpleJSON.JSONNode.Parse(rdb.dataAsText);
					if(json != null)
					{
						AnimDef ad = AnimDef.ReadFromJson(json);
						if(ad != null)
							localValues.AddLast(ad);
					}
				}
			}
			
			fnReturn = new AnimDef[localValues.Count];
			localValues.CopyTo(fnReturn,0);
		}
		return fnReturn;
	}
	
	/// <summary>
	/// Starts the reset sequence when it is Initial, then gates the main start. ByRange needs the
	/// player's distance to lie in [x, y], so with (50, 300) a distance of 120 passes. None, or no
	/// execution data, always passes. ByZone matches no case and stays false. Start runs only when
	/// activation equals the given style.
	/// </summary>
	public void ReInit(AnimActivation activationStyle = AnimActivation.OnStartup, bool reset = false)
	{
		if(this.reset_sequence != null)
		{
			switch(this.reset_sequence.activation)
			{
				case SeqActivation.Initial:
					this.reset_sequence.Start(SeqActivation.Initial);
					break;
			}
		}
		
		bool cdtnOK = false;
		if(this.execution != null)
		{
			switch(this.execution.execType)
			{
				case Execution.ExecType.ByRange:
					if(Main.reader.playerMech != null)
					if(this.mainManagerNode != null)
					{
						float playerRange = Vector3.Distance(Main.reader.playerMech.mNode.transform.position, this.mainManagerNode.unityOb.transform.position);
						cdtnOK = (playerRange <= this.execution.ByRange.y && playerRange >= this.execution.ByRange.x);
					}
					break;
				case Execution.ExecType.None:
					cdtnOK = true;
					break;
			}
		}else{
			cdtnOK = true;
		}
		
		if(cdtnOK)
		if(this.activation == activationStyle)
		{
			Start();
		}
	}
	
	/// <summary>
	/// Only sequences marked Initial start, and each one still passes through StartAny's
	/// prerequisite check.
	/// </summary>
	public void Start()
	{
		if(this.sequences != null)
		{
			foreach(AnimDef.SeqDef accSa in this.sequences)
			{
				accSa.Start(SeqActivation.Initial);
			}
		}
	}
	
	public void Stop(){
		if(this.sequences != null)
		foreach(AnimDef.SeqDef accSa in this.sequences)
		{
			accSa.Stop();
		}
	}
	
	/// <summary>
	/// Clears every reference to the given scene node from nodes and lights, so later lookups treat
	/// those entries as unbound.
	/// </summary>
	public void RemoveNodePointer(ZNode z)
	{
		if(z != null)
		{
			if(this.nodes != null)
			{
				foreach(NamePtr np in this.nodes)
				{
					if(np.node == z)
					{
						np.node = null;
					}
				}
			}
			
			if(this.lights != null)
			{
				foreach(NamePtr np in this.lights)
				{
					if(np.node == z)
					{
						np.node = null;
					}
				}
			}
		}
	}
	
	/// <summary>
	/// The order matters. All files must be read before Recache runs, so that names pointing into
	/// other files resolve. Startup activation comes last, after every reference is cached.
	/// </summary>
	public static void SetupWorldAnimMachine(){
		Main.reader.world.worldAnimation = ReadAllAnimFiles(Main.reader.world.rawWorldAnimStateMachineData);
		
		foreach(object dv in Main.reader.fineTuneCallAnimEvents)
		{
			if(dv is Event.EventData.CallAnimation)
			{
				(dv as Event.EventData.CallAnimation).Recache();
			}
			else if(dv is Event.EventData.StopAnimation)
			{
				(dv as Event.EventData.StopAnimation).Recache();
			}
			else if(dv is Event.EventData.InvalidateAnimation)
			{
				(dv as Event.EventData.InvalidateAnimation).Recache();
			}
			else if(dv is Event.EventData.ResetAnimation)
			{
				(dv as Event.EventData.ResetAnimation).Recache();
			}
			else if(dv is ActivationPrereq)
			{
				(dv as ActivationPrereq).Recache();
			}
		}
		
		foreach(AnimDef ad in Main.reader.world.worldAnimation)
		{
			ad.ReInit(AnimDef.AnimActivation.OnStartup,true);
		}
	}
	
	/// <summary>
	/// Starts each sequence whose activation equals the given kind. The check inside Start repeats
	/// the same comparison.
	/// </summary>
	public void CallAllEventsOfType(SeqActivation activationType)
	{
		if(this.sequences != null)
		{
			foreach(SeqDef sq in this.sequences)
			{
				if(sq.activation == activationType)
				{
					sq.Start(activationType);
				}
			}
		}
	}
}
