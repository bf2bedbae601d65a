/*
 * Declares UI panel control in which OpenPanel returns an int panel id. Every other member except
 * CloseAllPanels and GetActionPanelId takes that id as its first argument. Elements inside a panel
 * are addressed by the id plus an element name, and layouts by the id plus a layout name.
 */
using Mivalix.RuntimeData;
using UnityEngine;

namespace Mivalix.Runtime.Libs
{
    /// <summary>
    /// UI工具接口
    /// </summary>
    public interface IUIUtil
    {
        int OpenPanel(string panelName, bool destroyOthers);

        void ClosePanel(int panelId);

        void CloseAllPanels();

        void SetPanelVisibility(int panelId, bool visible);

        void SetPanelEvents(int panelId, bool enable);

        void PlayPanelAnimation(int panelId, string animation);

        void SetElementVisibility(int panelId, string elementName, bool visible);

        void SetElementEvents(int panelId, string elementName, bool enable);

        void SetElementLabel(int panelId, string elementName, string text);

        void SetElementIcon(int panelId, string elementName, int iconId);

        void SetElementItems(int panelId, string elementName, UniList items);

        void PlayElementAnimation(int panelId, string elementName, string animation);

        void SetElementInteract(int panelId, string elementName, bool interactable);

        UniData GetValue(int panelId, string elementName);

        void SetValue(int panelId, string elementName, UniData value);

        /// <summary>
        /// positionType is an int code that SetPanelPosition, GetPanelPosition and
        /// GetElementPosition also take, so a set and a later get can pass the same code.
        /// </summary>
        void SetElementPosition(int panelId, string elementName, Vector3 position, int positionType);

        void SetPanelPosition(int panelId, Vector3 position, int positionType);

        void SetPanelScale(int panelId, float scale);

        /// <summary>
        /// Scoreboard display uses three calls on the same panel and element: InitScoreboard,
        /// AddScoreboardElement with a text, and ClearScoreboard.
        /// </summary>
        void AddScoreboardElement(int panelId, string elementName, string text);

        void InitScoreboard(int panelId, string elementName);

        void ClearScoreboard(int panelId, string elementName);

        /// <summary>
        /// The color is passed as four separate float channels, not as a Unity Color.
        /// </summary>
        void SetElementColor(int panelId, string elementName, float r, float g, float b, float a);

        Vector3 GetPanelPosition(int panelId, int positionType);

        Vector3 GetElementPosition(int panelId, string elementName, int positionType);

        void SetElementRotation(int panelId, string elementName, Vector3 position, bool local);

        Vector3 GetElementRotation(int panelId, string elementName, bool local);

        void SetElementIconAsAssetThumbnail(int panelId, string elementName, UniData asset, string format);

        /// <summary>
        /// Layout entries are reached by index. GetLayoutElementIndex goes the other way, taking a
        /// contentPanelId and returning its index, while GetLayoutElement takes an index and
        /// returns an int.
        /// </summary>
        int AddLayoutElement(int panelId, string layoutName, string contentPanelName);

        int GetLayoutElementsCount(int panelId, string layoutName);

        int GetLayoutElement(int panelId, string layoutName, int index);

        int GetLayoutElementIndex(int panelId, string layoutName, int contentPanelId);

        void RemoveLayoutElement(int panelId, string layoutName, int index);

        void ClearLayoutElements(int panelId, string layoutName);

        void SetLayoutElementSize(int panelId, string layoutName, int index, float width, float height);

        int GetCustomPanelId(int panelId, string elementName);

        int GetActionPanelId();

        string GetPanelName(int panelId);
    }
}
