/*
 * Declares the three license states: trial, licensed and expired.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace DataLens.Core.Licensing;

/// <summary>
/// Trial is first, so it is the enum's default value.
/// </summary>
public enum LicenseKind { Trial, Licensed, Expired }
