/*
 * Names the app's nine pages as enum values, with Overview as zero.
 */
namespace DataLens.App.Pages;

public enum PageId { Overview, Network, History, Live, Storage, Apps, Cleanup, Ssd, Settings }
