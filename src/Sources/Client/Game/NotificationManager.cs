/*
 * Queues one-time hint messages for first-time game events and shows them one at a time. Each
 * event method sets its own flag and queues localized text with a HUD notification type, but only
 * on its first call; later calls return early. Each call to Update shows at most one queued
 * message, and only when the delay has passed, a local avatar exists and the game mode is Normal.
 * It shows the message on the HUD for 5 seconds, plays the notification sound, then blocks the
 * next message for 7 seconds.
 */
using System.Collections.Generic;
using Client.Game.HUD;
using UnityEngine;

namespace Client.Game
{
	internal class NotificationManager
	{
		private struct Notification
		{
			internal string text;
			internal global::Client.Game.HUD.HUDView.NotificationType type;
		}

		/// <summary>
		/// Seconds from the start of one notification to the earliest start of the next. It is
		/// longer than the 5-second display time passed to the HUD, so each message has been gone
		/// about 2 seconds before the next appears.
		/// </summary>
		private const float DelayTime = 7f;

		private readonly GameManager gameManager;
		/// <summary>
		/// One flag per event. A flag is never cleared once set, so each event's message is queued
		/// at most once for the life of this instance.
		/// </summary>
		private bool firstWeaponPickup = false;
		private bool secondWeaponPickup = false;
		private bool grenadePickup = false;
		private bool minePickup = false;
		private bool medkitPickup = false;
		private bool enemyDetected = false;
		private bool zoneDetected = false;
		private bool zoneMoved = false;
		private bool zoneMoveComplete = false;

		/// <summary>
		/// Update shows nothing while Time.time is below this value. It starts at 0, so the first
		/// queued message can appear on the first eligible Update.
		/// </summary>
		private float nextMessageTime = default;
		/// <summary>
		/// First in, first out: messages show in the order the events were reported.
		/// </summary>
		private readonly Queue<Notification> messageQueue = new Queue<Notification>();

		internal NotificationManager(GameManager gameManager)
		{
			this.gameManager = gameManager;
		}

		internal void ShowFirstChestMessage()
		{
		}

		/// <summary>
		/// Queues two messages for this one event, in key order; with the delay, the second shows 7
		/// seconds after the first.
		/// </summary>
		internal void FirstWeaponPickedUp()
		{
			if (firstWeaponPickup)
			{
				return;
			}
			
			firstWeaponPickup = true;
			
			messageQueue.Enqueue(new Notification(){
				text = LocalizationManager.GetLocalizedValue("notificationFirstWeaponPickedUp1"),
				type = HUDView.NotificationType.FirstWeaponPickedUp});
			
			messageQueue.Enqueue(new Notification(){
				text = LocalizationManager.GetLocalizedValue("notificationFirstWeaponPickedUp2"),
				type = HUDView.NotificationType.FirstWeaponPickedUp});
		}
		
		internal void SecondWeaponPickedUp()
		{
			if (secondWeaponPickup)
			{
				return;
			}
			
			secondWeaponPickup = true;
			
			messageQueue.Enqueue(new Notification(){
				text = LocalizationManager.GetLocalizedValue("notificationSecondWeaponPickedUp"),
				type = HUDView.NotificationType.SecondWeaponPickedUp});
		}
		
		internal void GrenadePickedUp()
		{
			if (grenadePickup)
			{
				return;
			}
			
			grenadePickup = true;
			
			messageQueue.Enqueue(new Notification(){
				text = LocalizationManager.GetLocalizedValue("notificationGrenadePickedUp"),
				type = HUDView.NotificationType.GrenadePickedUp});
		}
		
		internal void MedkitPickedUp()
		{
			if (medkitPickup)
			{
				return;
			}
			
			medkitPickup = true;
			
			messageQueue.Enqueue(new Notification(){
				text = LocalizationManager.GetLocalizedValue("notificationMedkitPickedUp"),
				type = HUDView.NotificationType.MedkitPickedUp});
		}

		internal void MinePickedUp()
		{
			if (minePickup)
			{
				return;
			}
			
			minePickup = true;
			
			messageQueue.Enqueue(new Notification(){
				text = LocalizationManager.GetLocalizedValue("notificationMinePickedUp"),
				type = HUDView.NotificationType.MinePickedUp});
		}
		
		internal void EnemyDetected()
		{
			if (enemyDetected)
			{
				return;
			}
			
			enemyDetected = true;
			
			messageQueue.Enqueue(new Notification(){
				text = LocalizationManager.GetLocalizedValue("notificationEnemyDetected"),
				type = HUDView.NotificationType.EnemyDetected});
		}
		
		internal void ZoneDetected()
		{
			if (zoneDetected)
			{
				return;
			}
			
			zoneDetected = true;
			
			messageQueue.Enqueue(new Notification(){
				text = LocalizationManager.GetLocalizedValue("notificationZoneDetected"),
				type = HUDView.NotificationType.ZoneDetected});
		}
		
		internal void ZoneMoved()
		{
			if (zoneMoved)
			{
				return;
			}
			
			zoneMoved = true;
			
			messageQueue.Enqueue(new Notification(){
				text = LocalizationManager.GetLocalizedValue("notificationZoneMoved"),
				type = HUDView.NotificationType.ZoneMoved});
		}
		
		internal void ZoneMoveComplete()
		{
			if (zoneMoveComplete)
			{
				return;
			}
			
			zoneMoveComplete = true;
			
			messageQueue.Enqueue(new Notification(){
				text = LocalizationManager.GetLocalizedValue("notificationZoneMoveComplete"),
				type = HUDView.NotificationType.ZoneMoveComplete});
		}

		internal void Update()
		{
			// Messages are not dropped while any of these conditions blocks them. For example,
			// messages queued before a local avatar exists stay queued and show once one appears
			// in Normal mode.
			if (nextMessageTime > Time.time || messageQueue.Count == 0 || gameManager.AvatarManager.LocalAvatar == null || gameManager.gameMode != GameManager.GameMode.Normal)
			{
				return;
			}
			
			// The timer is set from the moment a message is shown; a message shown at t=10 lets
			// the next one show no earlier than t=17.
			nextMessageTime = Time.time + DelayTime;

			Notification notification = messageQueue.Dequeue();
			
			gameManager.HUD.ShowNotification(notification.type, notification.text, 5f);
			gameManager.GameAudioManager.notificationAudioSource.Play();
		}
	}
}
