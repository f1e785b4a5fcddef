/*
 * Per-shape spawn settings: template, junior and senior limits, sound, spawner button and live
 * count.
 */
using System;
using UnityEngine;

[Serializable]
public class StackableObject
{
	public GameObject physicsObject;
	
	public int maxAvailableJR;
	
	public int maxAvailableSR;
	
	public string pickupSFX;
	
	public GameObject spawnerButton;
	
	[HideInInspector]
	public int currentObjectCount;
}
