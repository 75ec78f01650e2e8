/*
 * One desert rock that shrinks when the local character touches or climbs it. Init records the
 * starting scale and hooks collision and climb events. Contacts on a synced rock go to
 * MesaCrumble, which drives it through Animate. An unsynced rock shrinks by itself in Update. The
 * scale moves from the initial scale toward zero by the shown shrink distance, so a shrink of
 * MaxShrink gives zero scale.
 */
using Photon.Pun;
using UnityEngine;

namespace DontTouchTheGround.HotGround;

/// <summary>Hot Mesaの岩1個。触れたり登ったりすると小さくスケールする。</summary>
/// <remarks>
/// 同期対象の岩の進捗は<see cref="MesaCrumble"/>がWorldSyncで同期する。
/// 同期対象でない岩は、ローカルの接触だけで縮む。
/// </remarks>
internal class CrumbleRock : MonoBehaviour
{
    /// <summary>WorldSync・状態snapshotのキー。SelectionKeyのハッシュ。</summary>
    public int Key;

    /// <summary>縮んだ量 (0..MaxShrink)。MaxShrinkに達するとGone。</summary>
    public float Shrink;

    /// <summary>今どの速度で縮めているか (0/touch/climb)。</summary>
    public float Speed;

    /// <summary>直前にbroadcastした速度。</summary>
    public float SentSpeed;

    private Vector3 _initialScale;
    /// <summary>
    /// Shrink currently shown on screen; it trails Shrink for synced rocks.
    /// </summary>
    private float _shownShrink;

    /// <summary>
    /// Until this time, Update keeps shrinking an unsynced rock.
    /// </summary>
    private float _localUntil;
    private bool _localClimb;

    private const float CatchUp = 1.5f;

    /// <summary>初期scaleの長さ。ここまで縮むとscaleが0になる。</summary>
    public float MaxShrink => _initialScale.magnitude;

    public bool Gone => Shrink >= MaxShrink;

    public void Init(int key)
    {
        Key = key;
        _initialScale = transform.localScale;
        if (TryGetComponent<CollisionModifier>(out var collision))
        {
            collision.onCollide += (character, _, _, _) => OnContact(character, climbing: false);
        }
        if (TryGetComponent<ClimbModifierSurface>(out var climb))
        {
            climb.onClimbAction += character => OnContact(character, climbing: true);
        }
    }

    /// <summary>ローカルのキャラクターが触れた(CollisionModifier)/登った(ClimbModifierSurface)ときの処理。</summary>
    private void OnContact(Character character, bool climbing)
    {
        if (character == null || !character.IsLocal || !ModState.Active)
        {
            return;
        }

        if (Synced)
        {
            MesaCrumble.LocalContact(this, climbing);
        }
        else
        {
            // Each contact event extends shrinking by 0.1 seconds, so steady contact keeps it
            // going.
            _localUntil = Time.time + 0.1f;
            _localClimb = climbing;
        }
    }

    private void Update()
    {
        // Synced rocks are moved by Animate instead.
        if (Synced)
        {
            return;
        }

        if (Time.time < _localUntil)
        {
            var speed = _localClimb ? Plugin.MesaCrumbleClimbSpeed.Value : Plugin.MesaCrumbleTouchSpeed.Value;
            Shrink = Mathf.Min(Shrink + speed * Time.deltaTime, MaxShrink);
            _shownShrink = Shrink;
            // Example: from scale (1,1,1), magnitude about 1.73, a shrink of 0.87 moves it halfway
            // to about (0.5,0.5,0.5).
            transform.localScale = Vector3.MoveTowards(_initialScale, Vector3.zero, _shownShrink);
        }
    }

    /// <summary>進捗と速度から見た目のスケールを寄せる。ルーム内の非hostは受け取った速度で進捗をローカル再生する。</summary>
    public void Animate(float catchUp)
    {
        // A client in a room that is not the host plays the received speed forward locally between
        // broadcasts.
        if (Speed > 0f && !PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom)
        {
            Shrink = Mathf.Min(Shrink + Speed * Time.deltaTime, MaxShrink);
        }
        if (Mathf.Approximately(_shownShrink, Shrink))
        {
            return;
        }

        // The shown value moves at the larger of the given rate and 1.5 times the rock's own
        // speed, so it never falls further behind.
        _shownShrink = Mathf.MoveTowards(_shownShrink, Shrink, Mathf.Max(catchUp, Speed * CatchUp) * Time.deltaTime);
        transform.localScale = Vector3.MoveTowards(_initialScale, Vector3.zero, _shownShrink);
    }

    /// <summary>WorldSyncで同期する岩か。</summary>
    public bool Synced = true;

    /// <summary>Host側で記録する、最後に触れた/登った時刻。</summary>
    public float LastTouch = -100f;
    /// <summary>
    /// Both start at -100 so a new rock is never within the contact grace period.
    /// </summary>
    public float LastClimb = -100f;
}
