/*
 * Reports play to a campaign HTTP API and handles a top-ten prize claim. Install picks the
 * endpoint and a per-install 64-character hex token, derives the owner hash from it and starts
 * Run, a single coroutine loop that sends at most one request per pass in fixed priority: status
 * poll, launch event, claim check, run handshake, then progress or heartbeat. Bind must attach a
 * story before run events go out, and each Bind bumps a generation counter so replies to requests
 * sent under an earlier binding are not applied. Successful replies pass through Observe, which
 * updates status, rank and claim state and may open the prize status through play.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

sealed class OpeningCampaignClient : MonoBehaviour {
    const string Production="https://campaign.example/api/campaign/v1";
    const string TokenPref="Campaign.Install.v1";
    readonly static string LaunchId=Guid.NewGuid().ToString("N");

    [Serializable]sealed class Payload {
        public string @event,launch,run,version,platform;
        public int stage,jar,play_sec;
    }
    /// <summary>
    /// Fields missing from the body stay at their defaults, so an absent slots reads as 0.
    /// </summary>
    [Serializable]internal sealed class Reply {
        public bool open,claimed,eligible;
        public int slots,left,rank,stage,mask;
        public string privacy_url,error;
    }
    [Serializable]sealed class Delivery {
        public string name,phone,cdek;
        public bool adult,consent;
    }

    OpeningPlay play; OpeningStory story; string endpoint,token,owner;
    bool launchSent,runBound,runBlocked,inspect,statusKnown,claimed,shown,lastRequestFailed;
    int generation,sentStage,sentMask,rank; float elapsed,refreshAt,heartbeatAt; Reply status;
    internal bool StatusKnown{get{return statusKnown;}}
    internal bool ContestOpen{get{return status!=null&&status.open;}}
    internal int Left{get{return status==null?0:status.left;}}
    internal int Rank{get{return rank;}}
    internal bool Claimed{get{return claimed;}}
    internal bool Sending{get;private set;}
    internal string Feedback{get;private set;}
    /// <summary>
    /// Only an absolute https URL without user info counts, and claiming also requires it.
    /// </summary>
    internal string Privacy{get{return Https(status==null?null:status.privacy_url)?status.privacy_url:null;}}
    internal bool CanClaim{get{return rank>=1&&rank<=10&&!claimed&&Privacy!=null;}}
    internal bool SyncDelayed{get{return lastRequestFailed;}}

    /// <summary>
    /// Returns null in the editor unless proof is set, and in proof mode outside a debug build or
    /// without a valid test-server argument.
    /// </summary>
    internal static OpeningCampaignClient Install(OpeningPlay play,bool proof,string root){
        if(Application.isEditor&&!proof)return null;
        string url=Production,token;
        if(proof){
            if(!Debug.isDebugBuild)return null;
            string[] args=Environment.GetCommandLineArgs();
            int index=Array.IndexOf(args,"-opening-campaign-test-server");
            Uri server;
            if(index<0||index+1>=args.Length||!Uri.TryCreate(args[index+1],UriKind.Absolute,out server)
                ||server.Scheme!="http"||server.Host!="127.0.0.1"||server.IsDefaultPort
                ||server.AbsolutePath!="/"||server.UserInfo.Length!=0
                ||server.Query.Length!=0||server.Fragment.Length!=0)
                return null;
            url=server.GetLeftPart(UriPartial.Authority)+"/api/campaign/v1";
            string perAppToken=Path.Combine(root,"qa-token");
            // The proof token is reused from root's qa-token file or generated and written there;
            // a file not holding 64 lowercase hex characters throws instead of being replaced.
            token=File.Exists(perAppToken)?File.ReadAllText(perAppToken).Trim():GenerateToken();
            if(!Hex(token,64))throw new InvalidDataException("Invalid isolated campaign test token");
            if(!File.Exists(perAppToken)){Directory.CreateDirectory(root);File.WriteAllText(perAppToken,token);}
        } else {
            token=PlayerPrefs.GetString(TokenPref,"");
            // A missing or malformed stored token is replaced and saved at once.
            if(!Hex(token,64)){
                token=GenerateToken();PlayerPrefs.SetString(TokenPref,token);
                PlayerPrefs.Save();
            }
        }
        OpeningCampaignClient client=play.gameObject.AddComponent<OpeningCampaignClient>();
        client.play=play;client.endpoint=url;client.token=token;
        // Lowercase hex SHA-256 of the token, compared in Bind with the owner stored in the save.
        using(var sha=SHA256.Create())client.owner=BitConverter.ToString(
            sha.ComputeHash(Encoding.ASCII.GetBytes(token))).Replace("-","").ToLowerInvariant();
        client.StartCoroutine(client.Run());
        return client;
    }

    static bool Https(string url){
        Uri uri;
        return Uri.TryCreate(url,UriKind.Absolute,out uri)&&uri.Scheme==Uri.UriSchemeHttps&&uri.UserInfo.Length==0;
    }
    static bool Hex(string s,int length){
        if(s==null||s.Length!=length)return false;
        foreach(char c in s)if((c<'0'||c>'9')&&(c<'a'||c>'f'))return false;
        return true;
    }
    static string GenerateToken(){
        byte[] bytes=new byte[32];
        using(var rng=RandomNumberGenerator.Create())rng.GetBytes(bytes);
        return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();
    }

    internal void SaveElapsed(){if(story!=null&&!story.Talking)story.TrySaveCheckpoint();}
    internal void InspectPrize(){inspect=true;}

    internal void Bind(OpeningStory current,bool fresh){
        story=current;
        OpeningSave state=story.State;
        // A run id that isn't 32 hex characters or belongs to another owner, or a fresh start,
        // gets a new run; fresh also zeroes the seconds and marks the run new, so the handshake
        // sends start rather than resume.
        bool differentOwner=!Hex(state.campaignRun,32)||state.campaignOwner!=owner;
        if(differentOwner||fresh){
            state.campaignRun=Guid.NewGuid().ToString("N");
            state.campaignOwner=owner;
            state.campaignNew=fresh;
            state.campaignSeconds=fresh?0:Math.Max(0,state.campaignSeconds);
            story.Store();
        }
        elapsed=Math.Max(0,state.campaignSeconds);
        // Bumping generation makes replies to requests sent before this call be ignored; the
        // cleared flags and acknowledged values force a new handshake.
        generation++;runBound=false;runBlocked=false;
        sentStage=sentMask=0;heartbeatAt=Time.realtimeSinceStartup+60f;
    }
    internal void Played(float dt){
        if(story==null)return;
        // Capped at 1e7 seconds and stored in the save as whole seconds on every call.
        elapsed=Mathf.Min(1e7f,elapsed+dt);
        story.State.campaignSeconds=(int)elapsed;
    }

    IEnumerator Run(){
        int failures=0;
        while(true){
            float now=Time.realtimeSinceStartup;
            string route=null,json=null;bool authenticate=true;
            OpeningCampaignProgress progress=story==null?default(OpeningCampaignProgress):story.CampaignProgress;
            int sentGeneration=generation,stage=0,mask=0;string kind=null;
            bool handshake=false;
            // Status is fetched unauthenticated while still unknown, or every 45 seconds when no
            // story is bound, launch is done and no claim check is pending; refreshAt starts at 0,
            // so the first pass asks.
            if(!statusKnown&&now>=refreshAt||
                now>=refreshAt&&story==null&&launchSent&&!inspect){
                route="/status";authenticate=false;refreshAt=now+45f;
            } else if(!launchSent){kind="launch";
            } else if(inspect){
                route="/claim";inspect=false;
            } else if(story!=null&&!runBlocked&&!runBound){
                kind=story.State.campaignNew?"start":"resume";handshake=true;
            } else if(story!=null&&!runBlocked){
                // A null kind from Next means nothing new beyond the acknowledged progress; a beat
                // then goes out once 60 seconds have passed.
                var next=OpeningCampaignProgress.Next(progress.Stage,progress.Mask,sentStage,sentMask);
                kind=next.Item1;stage=next.Item2;mask=next.Item3;
                if(kind==null&&now>=heartbeatAt)kind="beat";
            }
            if(kind!=null){
                route="/event";bool launch=kind=="launch";
                // Only launch can be sent without a story, hence its empty run and zero seconds.
                json=JsonUtility.ToJson(new Payload{@event=kind,launch=LaunchId,
                    run=launch?"":story.State.campaignRun,stage=stage,jar=mask,
                    version=Application.version,platform=Application.platform.ToString(),
                    play_sec=launch?0:story.State.campaignSeconds});
            }
            if(route==null){yield return new WaitForSecondsRealtime(0.18f);continue;}
            Reply r=null;long code=0;
            yield return Request(route,json,authenticate,(reply,statusCode)=>{r=reply;code=statusCode;});
            if(code>=200&&code<300&&r!=null){
                failures=0;
                lastRequestFailed=false;
                if(kind=="launch")launchSent=true;
                Observe(r);
                // Only replies to the current binding update run state; the echoed stage, clamped
                // to 0–10, and the mask's low four bits become the acknowledged progress.
                if(kind!=null&&kind!="launch"&&sentGeneration==generation){
                    if(handshake)runBound=true;
                    sentStage=Mathf.Clamp(r.stage,0,10);sentMask=r.mask&15;
                    if(kind=="beat"){
                        heartbeatAt=Time.realtimeSinceStartup+60f;
                        play.SaveCampaignElapsed();
                    }
                }
                if(route=="/claim"){Feedback=null;play.OpenPrizeStatus();}
            } else {
                if(code==409&&r!=null){
                    // These 409 answers are outcomes, not failures, and skip the backoff:
                    // launch_limit counts the launch as done, and the three handshake refusals
                    // block the run until the next Bind, with rank_reserved also queueing a claim
                    // check.
                    if(kind=="launch"&&r.error=="launch_limit"){
                        launchSent=true;continue;
                    }
                    if(handshake&&sentGeneration==generation&&(r.error=="rank_reserved"||
                        r.error=="retired_run"||r.error=="run_limit")){
                        if(r.error=="rank_reserved")inspect=true;
                        runBlocked=true;continue;
                    }
                }
                lastRequestFailed=true;
                if(route=="/claim"){Feedback="Не удалось проверить результат. Проверьте интернет и повторите.";play.OpenPrizeStatus();}
                if(kind=="beat")heartbeatAt=Time.realtimeSinceStartup+30f;
                // A 409 on a progress or beat event unbinds the run, so the next pass redoes the
                // handshake.
                if(!handshake&&kind!=null&&kind!="launch"&&code==409&&
                    sentGeneration==generation)runBound=false;
                // Waits 2, 4, 8 and 16 seconds, then 30 (32 capped) from the fifth consecutive
                // failure on.
                yield return new WaitForSecondsRealtime(Mathf.Min(30,2<<Mathf.Min(failures++,4)));
            }
        }
    }
    /// <summary>
    /// Error replies are ignored; only slots of 10 replace the status, and claimed stays true once
    /// set. The prize status opens by itself once, when a rank is known, nothing is claimed and a
    /// privacy URL exists.
    /// </summary>
    void Observe(Reply r){
        if(!string.IsNullOrEmpty(r.error))return;
        if(r.slots==10){status=r;statusKnown=true;}
        if(r.rank>=1&&r.rank<=10){
            rank=r.rank;claimed|=r.claimed;
            if(!shown&&!claimed&&Privacy!=null){shown=true;play.OpenPrizeStatus();}
        }
    }
    IEnumerator Request(string route,string json,bool authenticate,
        Action<Reply,long> done){
        // A null body means GET, otherwise a JSON POST; redirects are refused and the timeout is 7
        // seconds.
        using(var req=new UnityWebRequest(endpoint+route,json==null?"GET":"POST")){
            req.timeout=7;req.redirectLimit=0;
            req.downloadHandler=new DownloadHandlerBuffer();
            req.SetRequestHeader("Accept","application/json");
            if(authenticate)req.SetRequestHeader("Authorization","Bearer "+token);
            if(json!=null){
                req.uploadHandler=new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                req.SetRequestHeader("Content-Type","application/json");
            }
            yield return req.SendWebRequest();
            Reply r=null;string text=req.downloadHandler.text;
            // Only bodies under 4096 characters starting with a brace are parsed, and malformed
            // JSON leaves the reply null.
            if(!string.IsNullOrEmpty(text)&&text.Length<4096&&
                text.TrimStart().StartsWith("{",StringComparison.Ordinal)){
                try{r=JsonUtility.FromJson<Reply>(text);}
                catch(ArgumentException){}
            }
            // Non-error replies with rank or left outside 0–10 or slots other than 0 or 10 are
            // dropped, but the status code is still passed on.
            if(r!=null&&string.IsNullOrEmpty(r.error)&&(r.rank<0||r.rank>10||
                r.left<0||r.left>10||(r.slots!=0&&r.slots!=10)))r=null;
            done(r,req.responseCode);
        }
    }
    internal void SubmitPrize(string name,string phone,string cdek,bool adult,bool consent){
        if(!CanClaim||Sending)return;
        name=(name??"").Trim();phone=(phone??"").Trim();cdek=(cdek??"").Trim();
        // Requires both confirmations and trimmed lengths of at least 5, 10 and 6 characters.
        if(!adult||!consent||name.Length<5||phone.Length<10||cdek.Length<6){
            Feedback="Укажите имя, телефон, пункт выдачи и отметьте оба подтверждения.";return;
        }
        Feedback=null;Sending=true;
        StartCoroutine(Submit(JsonUtility.ToJson(new Delivery{name=name,phone=phone,
            cdek=cdek,adult=adult,consent=consent})));
    }
    IEnumerator Submit(string json){
        yield return Request("/claim",json,true,(r,code)=>{
            Sending=false;
            // Success needs a 2xx, a parsed reply and claimed set; known error codes get specific
            // messages, and anything else, including no reply, gets a generic one.
            if(code>=200&&code<300&&r!=null&&r.claimed){
                Observe(r);claimed=true;Feedback=null;
            } else {
                string message;
                switch(r!=null?r.error:null){
                case "invalid_claim":message="Проверьте имя, телефон, пункт выдачи и подтверждения.";break;
                case "claim_conflict":message="На этот телефон подарок уже оформлен.";break;
                case "notice_unavailable":message="Приём данных сейчас недоступен. Попробуйте позже.";break;
                case "rank_required":message="Сервер не подтвердил призовое место для этой установки.";break;
                default:message="Сервер не подтвердил заявку. Можно безопасно отправить ещё раз.";break;
                }
                Feedback=message;
            }
        });
    }
}
