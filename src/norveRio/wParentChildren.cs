/*
 * Members an item needs to join a tree; wParentChildrenStatic.calc resets links with clearChildren
 * and setParent, then assigns depth.
 */
using System.Collections.Generic;

namespace norveRio;

/// <summary>
/// 부모, 자식 클래스 정의
/// </summary>
public interface wParentChildren
{
    void addChild(wParentChildren child);
    void clearChildren();
    List<wParentChildren> getChildren();
    wParentChildren getParent();
    bool isParent(wParentChildren parent);
    void setDepth(int depth);
    void setParent(wParentChildren parent);
}
