/*
 * Declares an empty MonoBehaviour with no fields or methods.
 */
using UnityEngine;
using InControl;
using System.Xml.Serialization;
using UnityEngine.PlayerLoop;

public class RetroArchInput : MonoBehaviour
{
}
