using System;
using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;
namespace GaldaLix.Client {
public sealed partial class Hud : MonoBehaviour {
	/// <summary>One slot button's state: the attach pips down its left edge, a durability
	/// bar along the bottom and, drawn flat against the face, the loaded rounds.</summary>
	void DrawItemState(Rect r, ItemStack stack, int ownSlot) {
		if (!Repaint || stack.IsEmpty) return;
		float size = Mathf.Min(r.width, r.height);
		// Attach pips down the left edge.
		int attach = AttachSlots.Count(stack.Item);
		if (attach > 0) {
			float pip = Mathf.Clamp(size * 0.085f, 4f, 11f);
			float pitch = pip * 1.55f;
			float px = r.x + Mathf.Max(3f, size * 0.075f);
			float py = r.y + size * 0.31f;
			float ring = Mathf.Max(1f, pip * FeedBump);
			for (int i = 0; i < attach; i++) {
				Rect pr = new(px, py + i * pitch, pip, pip);
				// Ring and fill sit flush in the pip.
				Rect ringR = new(pr.x - ring, pr.y - ring, pip + ring * 2f, pip + ring * 2f);
				Round(ringR, new Color(0, 0, 0, ToastFade), ringR.width * 0.5f);
				if (AttachSlots.Filled(stack, i))
					Round(pr, new Color(1f, 0.84f, 0.5f, 0.97f), pip * 0.5f);
				else {
					Round(pr, new Color(0, 0, 0, 0.30f), pip * 0.5f);
					Ring(pr, new Color(1f, 1f, 1f, 0.8f), ring, pip * 0.5f);
				}
			}
		}
		// Durability bar along the bottom edge, in place of a number on the face.
		if (SlotBadges.ShowsBar(stack.Item)) {
			float frac = Durability.Fraction(stack);
			float thick = Mathf.Max(2f, size * 0.045f);
			float gap = Mathf.Max(4f, size * 0.09f);
			Rect track = new(r.x + gap, r.yMax - Mathf.Max(3f, size * 0.07f) - thick, r.width - gap * 2f, thick);
			Rect socket = new(track.x - 1, track.y - 1, track.width + 2, track.height + 2);
			Round(socket, new Color(0, 0, 0, 0.55f), socket.height * 0.5f);
			SlotBadges.BarColor(frac, out float br, out float bg, out float bb);
			float fill = SlotBadges.BarFill(frac, track.width, track.height);
			if (fill > 0f) Round(new Rect(track.x, track.y, fill, track.height),
				new Color(br, bg, bb, 0.97f), track.height * 0.5f);
		}
		// Rounds remaining on the face.
		if (!SlotBadges.ShowsRounds(stack.Item)) return;
		int shownRounds = ShownRounds(stack, ownSlot);
		_slotRounds ??= new GUIStyle(_count) { alignment = TextAnchor.UpperRight };
		_slotRounds.fontSize = Mathf.Max(9, Mathf.RoundToInt(size * FeedBump));
		_slotRounds.normal.textColor = shownRounds <= 0
			? BadCol : new Color(1f, 0.97f, FeedBonusFlash);
		float rm = Mathf.Max(3f, size * 0.08f);
		Shadowed(new Rect(r.x, r.y + rm * 0.6f, r.width - rm, size * 0.30f),
			SlotBadges.RoundsText(shownRounds), _slotRounds, 1f);
	}
	/// <summary>Whether the keyboard is going to chat.</summary>
	public bool ChatTyping { get; private set; }
	/// <summary>Whether any social panel holds the keyboard — gameplay keys stand down.</summary>
	public bool SocialModal => ChatTyping || ChatPanelOpen || SocialOpen;
	/// <summary>A social text field has the keyboard — Esc is its, not the menu's.</summary>
	public bool SocialTextFocus { get; private set; }
	/// <summary>Closes the line and clears what was typed.</summary>
	public void CloseChat() { ChatTyping=false; _chatText=""; _chatScroll=0; GUIUtility.keyboardControl=0; }
	/// <summary>Opens the line for typing.</summary>
	public void OpenChatLine() { ChatTyping=true; _focusChat=true; _chatScroll=0; }
	/// <summary>Shows one tab of the social window.</summary>
	public void ShowSocialTab(int tab) { _socialTab=Mathf.Clamp(tab,0,2); _memberScroll=0; }
	/// <summary>Closes every social panel — used when the world underneath changes.</summary>
	public void ResetSocial() {
		ChatTyping=false; ChatPanelOpen=false; SocialOpen=false; SocialTextFocus=false;
		_chatText=""; _chatScroll=0; _chatText2.Clear();
		_occludedUntil.Clear(); _occlusionCheck.Clear();
		if (Voice!=null) { Voice.ButtonHeld=false; Voice.KeysBlocked=false; }
	}
	/// <summary>Closes the social window and clears any field focus.</summary>
	public void CloseSocial() {
		SocialOpen=false; SocialTextFocus=false; GUIUtility.keyboardControl=0;
		if (_voiceDirty) { VoiceSettings.Save(); _voiceDirty=false; }
	}
	/// <summary>The social buttons: the chat window, the microphone and the talk channel.</summary>
	void BuildSocialButtons() {
		_chatBtn=Add("Чат",()=>{ ChatPanelOpen=true; _chatScroll=0; });
		_chatBtn.Id="chat"; _chatBtn.Icon=HudIcon.Chat;
		_micBtn=Add("Голос",null);
		_micBtn.Id="mic"; _micBtn.Icon=HudIcon.Mic;
		// The channel you TALK on — Team/Clan/Proximity — never confused with the
		// two chat panels. Proximity is always there, and team/clan only while in one.
		_micChannelBtn=Add("",CycleTalkChannel);
		_micChannelBtn.Id="channel"; _micChannelBtn.Icon=HudIcon.Channel;
	}
	void CycleTalkChannel() {
		GameClient client=_root.Client;
		VoiceChannel c=VoiceSettings.TalkChannel;
		for (int i=0;i<3;i++) {
			c=(VoiceChannel)(((byte)c+1)%3);
			if (c==VoiceChannel.Proximity
				|| (c==VoiceChannel.Team && client.Team!=null)
				|| (c==VoiceChannel.Clan && client.Clan!=null)) break;
		}
		VoiceSettings.TalkChannel=c; VoiceSettings.Save();
	}
	static string TalkShort(VoiceChannel ch) => ch switch {
		VoiceChannel.Team=>"Команда", VoiceChannel.Proximity=>"Рядом", _=>"Клан",
	};
	void LayoutSocial(float W,float m,float mid) {
		if (_chatBtn==null) return;
		// Desktop has every action on keys.
		if (!Settings.TouchMode) {
			_chatBtn.Rect=_micBtn.Rect=_micChannelBtn.Rect=Hidden;
			if (Voice!=null) Voice.ButtonHeld=false;
			return;
		}
		float top=_top+RollSpeed*_u, bh=56f*_u;
		// Chat is an entry point, not a carried action: it opens a dismissable panel.
		_chatBtn.Rect=new Rect(W-mid*2f-m*2f, top, mid, bh);
		_chatBtn.Highlight=UnreadChat;
		_micBtn.Rect=new Rect(W-mid-m, top+bh+10f*_u, mid, mid);
		// Both — the button and the held key — share one toggle, so either can start it
		// and the other stops it; Hud only reports the press.
		bool open=Voice!=null && Voice.MicOn;
		bool held=Settings.Hud.Mic==MicMode.PushToTalk;
		_micBtn.Highlight=open;
		_micBtn.Icon=open || held ? HudIcon.MicOn : HudIcon.MicOff;
		_micBtn.Label=held
			? (open ? "В эфире" : "Голос")
			: Settings.Hud.Mic==MicMode.Toggle
				? (open ? "Микр. вкл" : "Микр. выкл")
				: (open ? "Открыт" : "Заглушён");
		_micChannelBtn.Rect=new Rect(W-mid*2f-m*2f, top+bh+10f*_u, mid, bh);
		if (HudErgo.On) LayoutErgoSocial(W, mid);
		_micChannelBtn.Label=TalkShort(VoiceSettings.TalkChannel);
		if (Voice!=null) Voice.ButtonHeld=_micBtn.Held;
	}
	/// <summary>A new line arrived since the window was last read.</summary>
	bool UnreadChat { get {
		GameClient client=_root.Client;
		if (client==null || client.ChatLog.Count==0) return false;
		GameClient.ChatLine last=client.ChatLog[^1];
		return last.Channel!=ChatChannel.System && client.ClientTime-last.Arrived<12
			&& client.ChatLog.Count!=_seenChat;
	} }
	void EnsureChatStyle() {
		int size=Mathf.RoundToInt(17f*_u);
		if (_chatStyle!=null && _chatStyleSize==size) return;
		_chatStyleSize=size;
		_chatStyle=new GUIStyle(GUI.skin.label) {
			fontSize=Mathf.Max(9,size), alignment=TextAnchor.UpperLeft, wordWrap=true, richText=true,
		};
		_chatStyle.normal.textColor=Color.white;
		_chatStyle.padding=new RectOffset();
		_chatStyle.margin=new RectOffset();
	}
	static string Hex(Color c)=>ColorUtility.ToHtmlStringRGB(c);
	/// <summary>The wall clock, because "14:38" is read at a glance and "2 min ago" is
	/// another piece of arithmetic. Renders in the phone's own timezone for free — the
	/// server stamps seconds, not text.</summary>
	string FormatLine(GameClient.ChatLine l) {
		if (_chatText2.TryGetValue(l,out string cached)) return cached;
		if (_chatText2.Count>400) _chatText2.Clear();
		DateTimeOffset time=DateTimeOffset.FromUnixTimeSeconds(l.Unix); time=time.ToLocalTime();
		string stamp=time.ToString("HH:mm");
		string ts="<color=#8a8f94>"+stamp+"</color> ";
		string text;
		// The prefix carries the channel, the speaker a soft tint, and the words no
		// colour at all — the words are what was asked to be read.
		if (l.Channel==ChatChannel.System)
			text=ts+"<color=#a8acb0><i>"+l.Text+"</i></color>";
		else {
			Color ch=l.Channel==ChatChannel.Team?TeamCol
				:l.Channel==ChatChannel.Clan?ClanCol:new Color(1f,0.82f,0.54f);
			string head=l.Channel==ChatChannel.Team?"[Команда] "
				:l.Channel==ChatChannel.Clan?"[Клан] ":"";
			string tag=l.Tag.Length>0?$"[{l.Tag}] ":"";
			if (l.Sender==0) text=ts+$"<color=#{Hex(ch)}>{head}</color>"
				+"<color=#c4c8cc><i>"+l.Text+"</i></color>";
			else {
				bool muted=VoiceSettings.Muted.Contains(l.Name);
				text=ts+$"<color=#{Hex(ch)}>{head}{tag}<b>{l.Name}</b></color>: "
					+(muted?"<color=#8a8f94>(заглушён)</color>":l.Text);
			}
		}
		_chatText2[l]=text;
		return text;
	}
	void DrawChatLines(Rect area, bool reading, int scroll) {
		GameClient client=_root.Client;
		EnsureChatStyle();
		// Newest at the bottom, older lines stack up above it.
		float bottom=area.yMax; double now=client.ClientTime; int shown=0;
		for (int i=client.ChatLog.Count-1-scroll; i>=0; i--) {
			GameClient.ChatLine l=client.ChatLog[i];
			float a=1f;
			if (!reading) {
				float age=(float)(now-l.Arrived);
				if (age>ChatShowSeconds) break;
				if (shown>=(Settings.TouchMode?4:6)) break;
				a=Mathf.Clamp01((ChatShowSeconds-age)/2f);
			}
			string formatted=FormatLine(l);
			float h=_chatStyle.CalcHeight(new GUIContent(formatted), area.width);
			bottom-=h+2f*_u;
			if (bottom<area.y) break;
			Shadowed(new Rect(area.x,bottom,area.width,h), formatted, _chatStyle, a);
			shown++;
		}
	}
	/// <summary>/к /c /с /клан pin the line to clan, /т /t /команда to team, /о /g /общий
	/// to everyone. Overriding the chip is the power-user path; the chip is the
	/// default. Returns the channel and strips the prefix from the text.</summary>
	static ChatChannel ParsePrefix(ref string text, ChatChannel ch) {
		string low=text.ToLowerInvariant();
		(string p, ChatChannel c)[] prefixes={
			("/к ",ChatChannel.Clan),("/c ",ChatChannel.Clan),("/с ",ChatChannel.Clan),
			("/клан ",ChatChannel.Clan),
			("/т ",ChatChannel.Team),("/t ",ChatChannel.Team),("/команда ",ChatChannel.Team),
			("/о ",ChatChannel.Global),("/g ",ChatChannel.Global),("/общий ",ChatChannel.Global),
		};
		foreach ((string p, ChatChannel c) in prefixes)
			if (low.StartsWith(p,StringComparison.Ordinal)) {
				text=text[p.Length..]; return c;
			}
		return ch;
	}
	void SendChatLine() {
		string text=_chatText.Trim();
		ChatChannel ch=ParsePrefix(ref text,_chatChannel);
		if (text.Length>0) _root.Client.SendChat(ch,text);
		_chatText=""; _chatScroll=0;
	}
	static string ChannelName(ChatChannel ch)=>ch switch {
		ChatChannel.Team=>"Команда", ChatChannel.Clan=>"Клан", _=>"Общий",
	};
	ChatChannel NextChannel(ChatChannel ch,int dir) =>
		(ChatChannel)(((byte)ch+dir+3)%3);
	/// <summary>The chip strip: tap to switch, the hardware arrows while typing.</summary>
	float ChannelChips(float x,float y,float h) {
		float w=112f*_u, gap=6f*_u;
		for (int i=0;i<3;i++) {
			ChatChannel ch=(ChatChannel)(byte)i;
			Color c=ch==ChatChannel.Team?TeamCol:ch==ChatChannel.Clan?ClanCol:Accent;
			bool on=_chatChannel==ch;
			if (Btn(new Rect(x+i*(w+gap),y,w,h),
					$"<color=#{Hex(c)}>{ChannelName(ch)}</color>",true,on,_btnSmall))
			{
				_chatChannel=ch; _focusChat=true;
			}
		}
		return 3*w+3*gap;
	}
	void DrawChat() {
		GameClient client=_root.Client;
		Event e=Event.current;
		// The radio rides the keyboard, so speaking stands down while typing.
		if (Voice!=null) Voice.KeysBlocked=ChatTyping;
		if (!Settings.IsMobile && !ChatTyping && e.type==EventType.KeyDown
			&& (e.keyCode==KeyCode.Return || e.keyCode==KeyCode.KeypadEnter))
		{
			ChatTyping=true; _focusChat=true; _chatScroll=0; e.Use();
		}
		float rx=(Screen.width-534f*_u)/2f;
		float w=Mathf.Max(260f*_u,Mathf.Min(560f*_u,rx-_left-TabH*_u));
		float x=_left+18f*_u;
		// The input strip hangs under chat on both layouts.
		float bottom=Settings.TouchMode
			? Mathf.Min(Screen.height*0.62f,_top+420f*_u)
			: Screen.height-_bottom-24f*_u;
		float h=44f*_u;
		if (!ChatTyping) {
			float top=Settings.TouchMode?_top+170f*_u:Screen.height*0.5f;
			if (e.type==EventType.Repaint)
				DrawChatLines(new Rect(x,top,w,bottom-top),false,0);
			DrawVoiceHud(x,top-34f*_u);
			return;
		}
		_seenChat=client.ChatLog.Count;
		float top2=Screen.height*0.36f;
		Rect panel=new(x-10f*_u,top2,w+20f*_u,bottom-top2+8f*_u);
		Panel(panel,0.75f);
		Rect input=new(x,bottom-h,w,h);
		if (e.type==EventType.ScrollWheel && panel.Contains(e.mousePosition)) {
			_chatScroll=Mathf.Clamp(_chatScroll+(e.delta.y<0?2:-2),0,
				Mathf.Max(0,client.ChatLog.Count-1));
			e.Use();
		}
		if (e.type==EventType.Repaint)
			DrawChatLines(new Rect(x,top2+52f*_u,w,input.y-top2-90f*_u),reading: true,_chatScroll);
		ChannelChips(x,top2+8f*_u,38f*_u);
		GUI.Label(new Rect(x,input.y-30f*_u,w,26f*_u),
			"<color=#8a8f94>Enter — отправить, Esc — закрыть, ↑ ↓ — канал, колесо — история</color>",_noteR);
		if (e.type==EventType.KeyDown && GUI.GetNameOfFocusedControl()==ChatField) {
			if (e.keyCode==KeyCode.Return || e.keyCode==KeyCode.KeypadEnter) {
				SendChatLine(); CloseChat(); e.Use(); return;
			} else if (e.keyCode==KeyCode.Escape) {
				CloseChat(); e.Use(); return;
			} else if (e.keyCode==KeyCode.UpArrow) {
				_chatChannel=NextChannel(_chatChannel,-1); e.Use();
			} else if (e.keyCode==KeyCode.DownArrow) {
				_chatChannel=NextChannel(_chatChannel,1); e.Use();
			} else if (e.character=='\n') e.Use();
		}
		ChatInput(input);
	}
	/// <summary>The single line itself, on whichever panel this frame uses.</summary>
	void ChatInput(Rect r) {
		Color bc=_chatChannel==ChatChannel.Team?TeamCol
			:_chatChannel==ChatChannel.Clan?ClanCol:Accent;
		Round(r,new Color(0,0,0,0.5f),10f*_u);
		Ring(r,new Color(bc.r,bc.g,bc.b,0.6f),Mathf.Max(1f,1.5f*_u),10f*_u);
		float wTag=120f*_u;
		GUI.Label(new Rect(r.x+ChatShowSeconds*_u,r.y,wTag,r.height),
			$"<color=#{Hex(bc)}>{ChannelName(_chatChannel)}:</color>",_label);
		var skin=GUI.skin.textField;
		// Cached, not allocated per frame.
		if (_chatField==null || _chatField.fontSize!=Mathf.RoundToInt(20f*_u)) {
			_chatField=new GUIStyle(skin) {
				fontSize=Mathf.RoundToInt(20f*_u), alignment=TextAnchor.MiddleLeft,
				padding=new RectOffset(4,4,0,0),
			};
			_chatField.normal.background=_chatField.hover.background
				=_chatField.focused.background=_chatField.active.background=null;
			_chatField.normal.textColor=_chatField.focused.textColor
				=_chatField.hover.textColor=Color.white;
		}
		GUI.SetNextControlName(ChatField);
		_chatText=GUI.TextField(new Rect(r.x+wTag+8f*_u,r.y,r.width-wTag-16f*_u,r.height),
			_chatText,160,_chatField);
		if (_focusChat) {
			GUI.FocusControl(ChatField); _focusChat=false;
		}
	}
	/// <summary>The persistent chat window: chips for the three channels, the
	/// whole history not just the fading tail, and explicit close buttons — Esc is not
	/// how a phone player leaves a screen.</summary>
	void DrawChatPanel() {
		GameClient client=_root.Client;
		_seenChat=client.ChatLog.Count;
		float w=Mathf.Min(820f*_u,Screen.width-_left-_right-32f*_u);
		float x=_left+16f*_u, top=_top+10f*_u;
		float h=Mathf.Max(300f*_u,Screen.height*0.56f-top);
		Rect panel=new(x,top,w,h);
		Panel(panel,0.92f);
		float g=ChatShowSeconds*_u, row=52f*_u, cw=120f*_u;
		ChannelChips(x+g,top+g,row*0.85f);
		if (Btn(new Rect(panel.xMax-g-cw,top+g,cw,row*0.85f),"Закрыть",true,false,_btnSmall)) {
			ChatPanelOpen=false; GUIUtility.keyboardControl=0; return;
		}
		// Hands the window over to the social panel, next to its own close.
		if (Btn(new Rect(panel.xMax-g*2f-cw*2f,top+g,cw,row*0.85f),"Группа",true,false,_btnSmall)) {
			ChatPanelOpen=false; SocialOpen=true; return;
		}
		float msgsTop=top+g+row;
		float bottom=panel.yMax-g-row-8f*_u, buttons=56f*_u;
		if (Event.current.type==EventType.Repaint)
			DrawChatLines(new Rect(x+g,msgsTop,w-g*3f-buttons,bottom-msgsTop),reading: true,_chatScroll);
		// Reading history is what a scroll wheel is for; the arrows keep the touch path.
		if (Btn(new Rect(panel.xMax-g-buttons,msgsTop,buttons,buttons),"▲",
				_chatScroll<client.ChatLog.Count-1,false,_btnSmall))
			_chatScroll=Mathf.Min(client.ChatLog.Count-1,_chatScroll+3);
		if (Btn(new Rect(panel.xMax-g-buttons,bottom-buttons,buttons,buttons),"▼",
				_chatScroll>0,false,_btnSmall))
			_chatScroll=Mathf.Max(0,_chatScroll-3);
		// The field is part of the window: no gameplay key underneath it to collide
		// with, so it stays open and takes whatever's typed in it.
		Rect input=new(x+g,panel.yMax-g-row,w-g*3f-170f*_u,row);
		ChatInput(input);
		bool send=_chatText.Trim().Length>0;
		if (Btn(new Rect(input.xMax+g,input.y,170f*_u,row),"Отправить",send,send)) SendChatLine();
	}
	void DrawVoiceHud(float x,float y) {
		if (Voice==null || Event.current.type!=EventType.Repaint) return;
		float p=28f*_u;
		if (Voice.Transmitting) {
			// Tells you WHERE you're speaking, which is the one thing a player using
			// team/clan voice needs to know.
			string on="  В эфире: "+VoiceSettings.ChannelName(Voice.SendChannel);
			Rect cap=new(x,y,260f*_u,p);
			Round(cap,new Color(0.35f,0.08f,0.06f,0.75f),p/2);
			Round(new Rect(cap.x+10f*_u,cap.y+p/2-6f*_u,ChatShowSeconds*_u,ChatShowSeconds*_u),
				new Color(1f,0.3f,0.25f,0.6f+0.4f*Mathf.Sin(Time.unscaledTime*8f)),6f*_u);
			GUI.Label(new Rect(cap.x+16f*_u,cap.y,cap.width,p),on,_smallL);
			y-=p+6f*_u;
		} else if (Settings.Hud.Mic!=MicMode.Off && string.IsNullOrEmpty(Voice.MicError)) {
			// While gated, the user needs SOME indication that their mic is on — otherwise
			// it's indistinguishable from the mic being off.
			bool open=Voice.MicOn;
			string msg=Settings.Hud.Mic==MicMode.Toggle
				? (open?"  Микрофон включён":"  Микрофон выключен")
				: (open?"  Микрофон открыт":"  Микрофон заглушён");
			Rect cap=new(x,y,230f*_u,p);
			Round(cap,open?new Color(0.30f,0.09f,0.07f,HoverCardDelay):new Color(0.05f,0.06f,0.07f,0.6f),p/2);
			HudIcons.Draw(new Rect(cap.x+6f*_u,cap.y+3f*_u,p-6f*_u,p-6f*_u),
				open?HudIcon.MicOn:HudIcon.MicOff,
				open?new Color(1f,0.55f,0.5f):new Color(0.75f,0.78f,0.8f),0.5f);
			GUI.Label(new Rect(cap.x+18f*_u,cap.y,cap.width,p),msg,_smallL);
			y-=p+6f*_u;
		} else if (!string.IsNullOrEmpty(Voice.MicError)) {
			// Talking is wanted and nothing could be captured — saying WHY beats a silent mute.
			if (Voice.ButtonHeld || (!Settings.IsMobile &&
				KeyBinds.Held(KeyBinds.Act.Talk))) {
				Shadowed(new Rect(x,y,520f*_u,p),$"<color=#ff8a7a>{Voice.MicError}</color>",_smallL,1f);
				y-=p+6f*_u;
			}
		}
		// Overheard radio chatter — who, and on which channel, never what.
		Voice.RadioSpeakers(_radioNow);
		foreach (KeyValuePair<int,VoiceChannel> s in _radioNow) {
			Color c=s.Value==VoiceChannel.Team?TeamCol:ClanCol;
			Shadowed(new Rect(x,y,420f*_u,p),
				$"<color=#{Hex(c)}>((·)) {(s.Value==VoiceChannel.Team?"Команда":"Клан")}:</color> "
				+_root.Client.MemberName(s.Key),_smallL,1f);
			y-=p;
		}
	}
	/// <summary>Callsigns floating above players: teammates always, strangers only within
	/// range and not hidden behind terrain. Online teammates out of view get a marker at
	/// their last reported position.</summary>
	void DrawNameTags(GameClient client) {
		Camera cam=_root.View.Cam;
		float now=Time.unscaledTime;
		Vector3 eye=cam.transform.position;
		foreach (RemotePlayer p in client.Players.Values) {
			if (p.Id==client.MyId || !p.Visible || p.Dead) continue;
			bool tm=client.IsTeammate(p.Id);
			Vector3 world=_root.View.LabelPoint(p);
			Vector3 s=cam.WorldToScreenPoint(world);
			if (s.z<=0) continue;
			float d=Vector3.Distance(eye,world);
			if (!tm && d>45f) continue;
			if (!tm && Occluded(client,p.Id,eye,world,now)) continue;
			bool speaking=Voice!=null && Voice.IsSpeaking(p.Id,out _);
			string name=p.Name;
			if (tm) {
				// Ally: a team-coloured tag, with the range once far off.
				string plate="<color=#"+Hex(speaking ? Accent : TeamCol)+">"
					+name+"</color>"
					+(d>45f?"  <color=#c4c8cc>"+Mathf.RoundToInt(d)+" м</color>":"");
				Shadowed(new Rect(s.x-140f*_u,Screen.height-s.y-15f*_u,280f*_u,30f*_u),
					plate,_small,0.8f);
			} else {
				// Stranger: plain callsign, accented while talking.
				Shadowed(new Rect(s.x-100f*_u,Screen.height-s.y-15f*_u,200f*_u,30f*_u),
					speaking ? "<color=#"+Hex(Accent)+">"+name+"</color>" : name, _small, 1f);
			}
		}
		if (client.Team==null) return;
		foreach (GameClient.GroupMember m in client.Team.Members) {
			if (m.Id==client.MyId || !m.Online) continue;
			if (client.Players.TryGetValue(m.Id,out RemotePlayer rp) && rp.Visible) continue;
			if (!client.Mates.TryGetValue(m.Id,out GameClient.MatePos at)) continue;
			// Positions older than three seconds are not shown.
			if (client.ClientTime-at.Stamp>3) continue;
			Vector3 world=new(at.X,at.Y+2f,at.Z);
			Vector3 s=cam.WorldToScreenPoint(world);
			if (s.z<=0) continue;
			float d=Vector3.Distance(eye,world);
			Shadowed(new Rect(s.x-140f*_u,Screen.height-s.y-26f*_u,280f*_u,TabH*_u),
				$"<color=#{Hex(TeamCol)}>▼\n{m.Name}</color>  <color=#c4c8cc>{Mathf.RoundToInt(d)} м</color>"
				+(at.Dead?" <color=#ff8a7a>†</color>":""),_small,HoverCardDelay);
		}
	}
	/// <summary>Whether terrain is between the camera and a player's tag. Throttled
	/// per player, because a raycast per frame for a tag is a lot of ray for very little.</summary>
	bool Occluded(GameClient client,int id,Vector3 from,Vector3 to,float now) {
		if (_occlusionCheck.TryGetValue(id,out float checkedAt) && now<checkedAt)
			return _occludedUntil.ContainsKey(id);
		_occlusionCheck[id]=now+FeedBump;
		Vector3 dir=to-from;
		float len=dir.magnitude;
		bool hit=len>0.5f && client.World!=null
			&& client.World.Raycast(from.x,from.y,from.z,dir.x/len,dir.y/len,dir.z/len,
				len-0.3f,out _,false,true);
		if (hit) _occludedUntil[id]=now; else _occludedUntil.Remove(id);
		return hit;
	}
}
}
