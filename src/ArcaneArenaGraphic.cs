/*
 * Builds each part of a 1920 by 1080 battle scene as UI mesh geometry inside OnPopulateMesh. The
 * Layer field picks which part one instance draws, and every shape, whether polygon, stroke, ring,
 * glow or diamond, ends up in Vertex. Vertex maps art coordinates, whose y axis points down, into
 * the pixel-adjusted rect. On the Enemy layer it also adds the boss's arm rotation, body sway,
 * beat breathing and hit flash, so shapes can be authored in one rest pose. The boss is made of
 * Bézier contours sampled and triangulated once when the type initializes, and the player's hands
 * come from a two-bone arm solve whose frames place local outlines. Public fields hold the
 * animation state, RefreshGeometry must follow any change, and the cast-origin queries redo the
 * same pose math so effects line up with the drawn art.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Draws the battle art procedurally at full resolution so the character,
/// hands, timing ring, magic and impact all come from the same source.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class ArcaneArenaGraphic : MaskableGraphic
{
    /// <summary>
    /// Straight samples taken per cubic segment, both when a contour is built and when a seam is
    /// stroked, so a contour of k segments stores 6k points and each seam is six short strokes.
    /// </summary>
    const int CharacterBossCurveSamples=6;
    /// <summary>
    /// Motion kinds passed to CharacterBossDetailPoint: Still only mirrors a point, Cloth adds the
    /// hanging-fabric wave, UpperArm blends toward the arm offset across the elbow band, and
    /// Forearm applies the full arm rotation.
    /// </summary>
    const int CharacterBossStill=0;
    const int CharacterBossCloth=1;
    const int CharacterBossUpperArm=2;
    const int CharacterBossForearm=3;
    /// <summary>
    /// The casting circle in CharacterBossSeal is drawn as this many straight line segments.
    /// </summary>
    const int CharacterBossSealSegments=40;
    /// <summary>
    /// Number of ash diamonds that drift away while the boss dissolves.
    /// </summary>
    const int CharacterBossAshCount=12;
    /// <summary>
    /// Cloth motion begins at art y 540 and reaches full weight 360 units lower, at y 900. The
    /// travel value is the sideways wave amplitude at full weight, and both seam widths are in art
    /// units.
    /// </summary>
    const float CharacterBossClothStart=540f;
    const float CharacterBossClothLength=360f;
    const float CharacterBossClothTravel=11f;
    const float CharacterBossSeamWidth=1.25f;
    const float CharacterBossEdgeWidth=1.6f;
    /// <summary>
    /// Upper-arm points blend over the band from y 447 to y 510 (447 plus 63). Points above it stay
    /// with the body and points below it take the full arm offset.
    /// </summary>
    const float CharacterBossElbowTop=447f;
    const float CharacterBossElbowLength=63f;
    /// <summary>
    /// Palm point of the unmirrored arm. Mirrored, its x becomes 1920 minus 794, which is 1126, the
    /// side that CharacterBossCastOrigin and the attack seal use.
    /// </summary>
    static readonly Vector2 CharacterBossLeftPalm=new Vector2(794f,591f);
    /// <summary>
    /// Boss palette. CharacterBoss picks one of the two order colours or the plain fabric by
    /// Variant, and the rest are shared by every variant.
    /// </summary>
    static readonly Color CharacterBossOrderTeal=C("253A40");
    static readonly Color CharacterBossOrderWine=C("372A3F");
    static readonly Color CharacterBossInk=C("080D17");
    static readonly Color CharacterBossShadow=C("101624");
    static readonly Color CharacterBossFabric=C("202337");
    static readonly Color CharacterBossFabricLight=C("30344B");
    static readonly Color CharacterBossSteelDark=C("283241");
    static readonly Color CharacterBossSteel=C("424F61");
    static readonly Color CharacterBossSteelLight=C("7E8C9B");
    static readonly Color CharacterBossSilver=C("BAC3C8");
    static readonly Color CharacterBossGoldDark=C("665940");
    static readonly Color CharacterBossGold=C("A99469");
    static readonly Color CharacterBossGoldLight=C("D8C69B");
    static readonly Color CharacterBossMask=C("9CA5AF");
    static readonly Color CharacterBossMaskShade=C("606D7C");
    static readonly Color CharacterBossMaskLight=C("D1D5D4");
    /// <summary>
    /// Each contour gives a start point and then groups of six numbers: two control points and an
    /// end point for each cubic segment. The last end repeats the start, so the shape is closed.
    /// </summary>
    static readonly CharacterBossContour CharacterBossCape=CharacterBossCurve(
        960f,353f,
        1020f,353f,1081f,383f,1112f,425f,1130f,486f,
        1098f,567f,1110f,644f,1125f,731f,1156f,817f,
        1172f,872f,1143f,887f,1097f,898f,1062f,891f,
        1025f,886f,994f,865f,960f,869f,923f,882f,
        892f,897f,857f,889f,823f,897f,777f,887f,748f,
        872f,776f,800f,796f,714f,810f,643f,822f,566f,
        790f,488f,808f,425f,839f,383f,900f,353f,960f,353f);
    /// <summary>
    /// Authored for the left half only; CharacterBoss fills it once as written and once mirrored
    /// about x 960.
    /// </summary>
    static readonly CharacterBossContour CharacterBossCapeFold=CharacterBossCurve(
        834f,419f,
        861f,436f,872f,480f,863f,539f,851f,645f,
        814f,777f,780f,862f,805f,873f,832f,879f,856f,
        875f,881f,795f,900f,666f,908f,554f,903f,491f,
        876f,444f,834f,419f);
    /// <summary>
    /// Drawn as one unmirrored piece that spans both sides of the centre line at x 960.
    /// </summary>
    static readonly CharacterBossContour CharacterBossSkirt=CharacterBossCurve(
        891f,548f,
        924f,557f,994f,557f,1029f,548f,1039f,649f,1058f,
        768f,1076f,868f,1046f,879f,1015f,886f,988f,875f,
        969f,867f,954f,868f,936f,876f,907f,888f,875f,880f,
        844f,869f,862f,768f,880f,646f,891f,548f);
    /// <summary>
    /// The fold is filled twice, plain and mirrored, in different colours, so the two halves of the
    /// skirt differ.
    /// </summary>
    static readonly CharacterBossContour CharacterBossSkirtFold=CharacterBossCurve(
        944f,585f,
        946f,665f,932f,791f,916f,873f,899f,880f,882f,875f,
        871f,871f,885f,781f,904f,670f,914f,588f,923f,585f,934f,584f,944f,585f);
    /// <summary>
    /// Coat halves, the stole, the sleeve pieces and the hand pieces are authored on the left side
    /// only; the draw loops make the right side through the mirror flag.
    /// </summary>
    static readonly CharacterBossContour CharacterBossCoat=CharacterBossCurve(
        864f,461f,
        894f,467f,923f,513f,924f,554f,921f,624f,898f,748f,884f,821f,872f,847f,
        842f,868f,816f,875f,821f,824f,832f,779f,837f,726f,848f,625f,850f,542f,864f,461f);
    static readonly CharacterBossContour CharacterBossCoatLight=CharacterBossCurve(
        866f,510f,
        880f,520f,889f,544f,887f,575f,875f,674f,858f,775f,835f,846f,845f,788f,848f,
        717f,851f,657f,854f,601f,855f,549f,866f,510f);
    static readonly CharacterBossContour CharacterBossStole=CharacterBossCurve(
        903f,424f,
        919f,432f,935f,447f,946f,462f,930f,500f,921f,542f,922f,578f,921f,648f,
        910f,727f,898f,785f,888f,792f,878f,795f,867f,797f,879f,712f,888f,631f,893f,562f,
        895f,507f,896f,462f,903f,424f);
    static readonly CharacterBossContour CharacterBossUpperSleeve=CharacterBossCurve(
        837f,428f,
        857f,433f,867f,452f,860f,476f,855f,495f,844f,511f,841f,526f,829f,534f,807f,532f,795f,518f,
        796f,492f,796f,465f,807f,445f,814f,434f,825f,428f,837f,428f);
    static readonly CharacterBossContour CharacterBossForeSleeve=CharacterBossCurve(
        802f,505f,
        814f,499f,830f,501f,838f,511f,838f,527f,829f,551f,819f,568f,806f,574f,790f,569f,783f,558f,
        791f,540f,792f,519f,802f,505f);
    static readonly CharacterBossContour CharacterBossBracer=CharacterBossCurve(
        804f,511f,
        814f,508f,827f,510f,832f,516f,830f,529f,824f,545f,818f,553f,808f,558f,797f,553f,792f,546f,
        797f,532f,798f,519f,804f,511f);
    static readonly CharacterBossContour CharacterBossBracerBevel=CharacterBossCurve(
        804f,513f,
        809f,511f,812f,511f,816f,512f,808f,524f,804f,540f,804f,551f,799f,550f,796f,547f,794f,544f,
        797f,531f,800f,519f,804f,513f);
    static readonly CharacterBossContour CharacterBossCuff=CharacterBossCurve(
        787f,549f,797f,557f,811f,560f,822f,555f,823f,559f,822f,564f,819f,568f,807f,574f,791f,570f,
        783f,561f,783f,556f,785f,552f,787f,549f);
    static readonly CharacterBossContour CharacterBossHand=CharacterBossCurve(
        789f,567f,799f,571f,807f,572f,815f,569f,816f,581f,812f,591f,808f,598f,803f,605f,794f,608f,
        786f,604f,780f,599f,779f,590f,782f,582f,784f,575f,786f,570f,789f,567f);
    static readonly CharacterBossContour CharacterBossHandPlate=CharacterBossCurve(
        790f,574f,797f,577f,805f,578f,810f,576f,809f,583f,807f,589f,802f,595f,796f,600f,788f,598f,785f,593f,
        784f,587f,787f,579f,790f,574f);
    static readonly CharacterBossContour CharacterBossThumb=CharacterBossCurve(
        806f,583f,813f,576f,817f,570f,823f,569f,828f,570f,829f,575f,825f,579f,818f,581f,819f,589f,813f,595f,
        809f,599f,804f,597f,803f,594f,802f,590f,804f,586f,806f,583f);
    static readonly CharacterBossContour CharacterBossFinger=CharacterBossCurve(
        784f,597f,787f,596f,791f,598f,790f,602f,787f,608f,785f,613f,785f,618f,785f,621f,782f,622f,780f,620f,777f,617f,778f,612f,
        779f,608f,780f,603f,781f,599f,784f,597f);
    /// <summary>
    /// Full-width outline, symmetric about x 960, drawn without mirroring.
    /// </summary>
    static readonly CharacterBossContour CharacterBossTorso=CharacterBossCurve(
        889f,418f,
        909f,407f,938f,415f,960f,428f,984f,415f,1010f,407f,1031f,418f,1048f,445f,1035f,487f,1019f,514f,
        1009f,533f,1006f,550f,1005f,567f,979f,579f,941f,579f,915f,567f,915f,550f,911f,533f,901f,514f,
        886f,487f,873f,446f,889f,418f);
    static readonly CharacterBossContour CharacterBossBreastplate=CharacterBossCurve(
        896f,434f,
        917f,431f,939f,441f,953f,452f,947f,468f,936f,482f,928f,499f,914f,492f,
        902f,477f,895f,459f,891f,449f,892f,440f,896f,434f);
    static readonly CharacterBossContour CharacterBossPlateBevel=CharacterBossCurve(
        896f,434f,
        917f,431f,939f,441f,953f,452f,951f,455f,949f,458f,947f,461f,
        929f,449f,912f,443f,896f,445f,894f,441f,894f,438f,896f,434f);
    static readonly CharacterBossContour CharacterBossWaistPlate=CharacterBossCurve(
        914f,511f,
        924f,521f,937f,529f,950f,532f,951f,542f,953f,550f,957f,556f,944f,558f,
        930f,554f,920f,549f,918f,536f,916f,522f,914f,511f);
    static readonly CharacterBossContour CharacterBossShoulder=CharacterBossCurve(
        879f,410f,
        860f,397f,843f,397f,823f,404f,800f,411f,781f,427f,772f,444f,782f,461f,808f,471f,
        831f,469f,853f,468f,873f,454f,883f,440f,887f,428f,886f,418f,879f,410f);
    static readonly CharacterBossContour CharacterBossShoulderInset=CharacterBossCurve(
        874f,418f,
        853f,406f,831f,410f,814f,419f,803f,425f,795f,432f,787f,442f,802f,454f,822f,458f,841f,451f,857f,447f,870f,434f,
        874f,418f);
    static readonly CharacterBossContour CharacterBossShoulderLip=CharacterBossCurve(
        773f,443f,
        787f,454f,807f,463f,831f,458f,852f,454f,868f,443f,883f,431f,881f,438f,877f,444f,872f,448f,856f,462f,845f,469f,
        831f,471f,803f,477f,783f,464f,773f,449f,773f,447f,773f,445f,773f,443f);
    static readonly CharacterBossContour CharacterBossCollar=CharacterBossCurve(
        895f,390f,
        912f,401f,936f,415f,960f,424f,984f,415f,1008f,401f,1025f,390f,1023f,422f,1005f,447f,978f,461f,972f,465f,965f,468f,
        960f,471f,955f,468f,948f,465f,942f,461f,915f,447f,897f,422f,895f,390f);
    /// <summary>
    /// Hood, face and their lighter or darker overlays are authored as full outlines. Only the
    /// small face details below are mirrored.
    /// </summary>
    static readonly CharacterBossContour CharacterBossHood=CharacterBossCurve(
        960f,254f,
        986f,262f,1007f,280f,1019f,306f,1036f,335f,1045f,377f,1033f,400f,1018f,422f,988f,438f,960f,449f,
        932f,438f,902f,422f,887f,400f,875f,377f,884f,335f,901f,306f,913f,280f,934f,262f,960f,254f);
    static readonly CharacterBossContour CharacterBossHoodLight=CharacterBossCurve(
        960f,263f,
        933f,285f,909f,332f,900f,378f,899f,398f,919f,415f,936f,429f,911f,418f,897f,409f,892f,394f,
        882f,363f,900f,317f,918f,293f,932f,275f,947f,266f,960f,263f);
    static readonly CharacterBossContour CharacterBossHoodOpening=CharacterBossCurve(
        960f,281f,
        983f,301f,1003f,330f,1010f,362f,1017f,393f,991f,414f,960f,433f,929f,414f,903f,393f,910f,362f,
        917f,330f,937f,301f,960f,281f);
    static readonly CharacterBossContour CharacterBossHoodTrim=CharacterBossCurve(
        959f,275f,
        929f,306f,908f,342f,903f,373f,902f,394f,927f,416f,944f,427f,920f,416f,900f,396f,899f,378f,
        900f,342f,923f,300f,959f,275f);
    static readonly CharacterBossContour CharacterBossFace=CharacterBossCurve(
        960f,316f,
        972f,312f,987f,321f,991f,336f,996f,353f,986f,374f,979f,390f,975f,400f,969f,408f,960f,413f,
        951f,408f,945f,400f,941f,390f,934f,374f,924f,353f,929f,336f,933f,321f,948f,312f,960f,316f);
    static readonly CharacterBossContour CharacterBossFaceShade=CharacterBossCurve(
        960f,317f,974f,314f,986f,324f,990f,338f,993f,356f,984f,380f,977f,393f,972f,403f,967f,409f,
        960f,413f,963f,389f,964f,373f,962f,360f,961f,345f,962f,331f,960f,317f);
    /// <summary>
    /// Brow, eye and cheek are the left-side versions; CharacterBossDrawHead's loop mirrors each
    /// one for the right.
    /// </summary>
    static readonly CharacterBossContour CharacterBossBrow=CharacterBossCurve(
        932f,338f,938f,335f,946f,336f,953f,341f,953f,345f,952f,348f,951f,351f,
        944f,349f,938f,347f,933f,344f,932f,342f,932f,340f,932f,338f);
    static readonly CharacterBossContour CharacterBossEye=CharacterBossCurve(
        936f,341f,941f,341f,946f,343f,950f,344f,949f,345f,949f,346f,948f,347f,
        943f,346f,939f,345f,936f,343f,936f,342f,936f,342f,936f,341f);
    static readonly CharacterBossContour CharacterBossCheek=CharacterBossCurve(
        934f,350f,938f,359f,944f,365f,951f,368f,945f,367f,939f,363f,936f,358f,
        935f,355f,934f,352f,934f,350f);
    /// <summary>
    /// Two-bone arm for the player's hands: an upper arm of 205 and a forearm of 225 can reach any
    /// wrist distance from 20 to 430. The reach clamp of 52 to 418 stays inside that span, so the
    /// elbow solve always has a real answer.
    /// </summary>
    const float CharacterUpperArmLength=205f;
    const float CharacterForearmLength=225f;
    const float CharacterFingertipLength=170f;
    const float CharacterMaximumWristReach=418f;
    const float CharacterMinimumWristReach=52f;
    /// <summary>
    /// Shoulders sit at y 1150, below the 1080-unit art and 30 units in from each side edge.
    /// Neutral fingertips sit at y 740, with x 350 on the left and 1570 on the right.
    /// </summary>
    const float CharacterShoulderHeight=1150f;
    const float CharacterShoulderInset=30f;
    const float CharacterNeutralTipHeight=740f;
    const float CharacterNeutralRightTipX=1570f;
    const float CharacterNeutralLeftTipX=350f;
    /// <summary>
    /// Each capsule end uses 8 segments and each ellipse 20. EdgeSoftness is the width of the clear
    /// feather ring added around every hand shape.
    /// </summary>
    const int CharacterCurveSegments=8;
    const int CharacterEllipseSegments=20;
    const float CharacterEdgeSoftness=0.65f;
    /// <summary>
    /// Hand palette; the helper shapes pair a light and a shade colour from it.
    /// </summary>
    static readonly Color CharacterInk=C("060D19");
    static readonly Color CharacterLeatherDark=C("111E30");
    static readonly Color CharacterLeather=C("293C51");
    static readonly Color CharacterLeatherLight=C("40566A");
    static readonly Color CharacterSteelShadow=C("263B50");
    static readonly Color CharacterSteel=C("647E91");
    static readonly Color CharacterSteelLight=C("B0C5CF");
    static readonly Color CharacterTrimShadow=C("715C47");
    static readonly Color CharacterTrim=C("C2A473");
    static readonly Color CharacterTrimLight=C("F0D6A1");
    /// <summary>
    /// Magic tint of the right hand; the left hand uses Cyan, and Empowered replaces both with
    /// Gold.
    /// </summary>
    static readonly Color CharacterRightMagic=C("BFA9FF");
    static readonly Color CharacterMagicWhite=C("EAFFFF");

    /// <summary>
    /// Local outlines for CharacterShape in a part frame: x runs across the bone and y along it
    /// from the frame origin. A y from 0 to about 211 therefore covers the 205-long upper arm.
    /// </summary>
    static readonly Vector2[] CharacterUpperSleeve=
    {
        new Vector2(-63f,-25f),new Vector2(63f,-25f),new Vector2(61f,95f),new Vector2(48f,194f),
        new Vector2(33f,211f),new Vector2(-35f,211f),new Vector2(-51f,193f),new Vector2(-63f,80f)
    };
    static readonly Vector2[] CharacterUpperLeather=
    {
        new Vector2(-52f,-25f),new Vector2(51f,-25f),new Vector2(51f,90f),new Vector2(40f,190f),
        new Vector2(-40f,190f),new Vector2(-53f,77f)
    };
    static readonly Vector2[] CharacterUpperPanel=
    {
        new Vector2(-33f,8f),new Vector2(15f,8f),new Vector2(23f,87f),new Vector2(13f,167f),
        new Vector2(-25f,175f),new Vector2(-36f,86f)
    };
    /// <summary>
    /// Forearm pieces use the elbow frame; y reaches about 234, a little past the 225 forearm
    /// length.
    /// </summary>
    static readonly Vector2[] CharacterForeSleeve=
    {
        new Vector2(-50f,-12f),new Vector2(49f,-12f),new Vector2(51f,35f),new Vector2(37f,221f),
        new Vector2(29f,234f),new Vector2(-28f,234f),new Vector2(-39f,218f),new Vector2(-53f,38f)
    };
    /// <summary>
    /// Rim, face and inlay are nested insets drawn in that order, so each one leaves a border of
    /// the one below visible.
    /// </summary>
    static readonly Vector2[] CharacterBracerRim=
    {
        new Vector2(-40f,35f),new Vector2(-24f,20f),new Vector2(26f,20f),new Vector2(43f,40f),
        new Vector2(34f,190f),new Vector2(19f,211f),new Vector2(-23f,211f),new Vector2(-37f,190f)
    };
    static readonly Vector2[] CharacterBracerFace=
    {
        new Vector2(-35f,41f),new Vector2(-21f,27f),new Vector2(23f,27f),new Vector2(37f,43f),
        new Vector2(29f,187f),new Vector2(15f,202f),new Vector2(-19f,202f),new Vector2(-31f,187f)
    };
    static readonly Vector2[] CharacterBracerInlay=
    {
        new Vector2(-18f,44f),new Vector2(13f,40f),new Vector2(21f,59f),new Vector2(15f,174f),
        new Vector2(-3f,191f),new Vector2(-22f,174f)
    };
    /// <summary>
    /// Palm pieces use the hand frame, from about y 0 at the wrist to y 78. Extended fingers
    /// continue past them toward the fingertip at y 170.
    /// </summary>
    static readonly Vector2[] CharacterPalmOutline=
    {
        new Vector2(-30f,4f),new Vector2(27f,4f),new Vector2(42f,29f),new Vector2(41f,47f),
        new Vector2(25f,69f),new Vector2(4f,78f),new Vector2(-24f,75f),new Vector2(-43f,57f),
        new Vector2(-44f,31f)
    };
    static readonly Vector2[] CharacterPalmLeather=
    {
        new Vector2(-27f,9f),new Vector2(23f,9f),new Vector2(36f,31f),new Vector2(35f,46f),
        new Vector2(22f,64f),new Vector2(2f,72f),new Vector2(-22f,69f),new Vector2(-37f,54f),
        new Vector2(-38f,32f)
    };
    static readonly Vector2[] CharacterPalmPlateRim=
    {
        new Vector2(-29f,26f),new Vector2(7f,22f),new Vector2(25f,36f),new Vector2(26f,50f),
        new Vector2(12f,63f),new Vector2(-18f,67f),new Vector2(-34f,52f),new Vector2(-35f,37f)
    };
    static readonly Vector2[] CharacterPalmPlate=
    {
        new Vector2(-25f,30f),new Vector2(6f,27f),new Vector2(20f,38f),new Vector2(21f,48f),
        new Vector2(10f,58f),new Vector2(-17f,62f),new Vector2(-29f,50f),new Vector2(-30f,38f)
    };
    /// <summary>
    /// The cuff spans y -31 to 26 around the wrist origin, so it covers the joint between the
    /// forearm sleeve and the palm.
    /// </summary>
    static readonly Vector2[] CharacterCuffOutline=
    {
        new Vector2(-51f,-31f),new Vector2(47f,-31f),new Vector2(55f,-19f),new Vector2(52f,13f),
        new Vector2(37f,26f),new Vector2(-35f,26f),new Vector2(-54f,11f),new Vector2(-58f,-15f)
    };
    static readonly Vector2[] CharacterCuffRim=
    {
        new Vector2(-47f,-26f),new Vector2(43f,-26f),new Vector2(50f,-16f),new Vector2(47f,9f),
        new Vector2(34f,20f),new Vector2(-33f,20f),new Vector2(-49f,8f),new Vector2(-52f,-13f)
    };
    static readonly Vector2[] CharacterCuffFace=
    {
        new Vector2(-43f,-19f),new Vector2(39f,-19f),new Vector2(44f,-11f),new Vector2(41f,5f),
        new Vector2(31f,14f),new Vector2(-30f,14f),new Vector2(-43f,4f),new Vector2(-46f,-10f)
    };
    /// <summary>
    /// One instance draws one layer; OnPopulateMesh switches on Layer and calls the matching
    /// builder.
    /// </summary>
    public enum ArtLayer { Cathedral,Enemy,Hands,Atmosphere,Timing,Impact }
    /// <summary>
    /// A negative value means "not active" for Approach, BossAttackProgress and both cast
    /// progresses. They default to -1 and are tested against 0 before anything is drawn for them.
    /// BossAttackProgress charges from 0 to 0.7 and strikes from 0.7 to 1.
    /// </summary>
    public ArtLayer Layer; public int Variant; public float Phase; public float Approach=-1f,BossAttackProgress=-1f,LeftCastProgress=-1f,RightCastProgress=-1f;
    /// <summary>
    /// Hit, Dissolve and Burst act as 0 to 1 amounts. Dissolve is clamped wherever it fades boss
    /// geometry, and at 1 every faded boss shape is fully transparent.
    /// </summary>
    public float Hit,Dissolve,Burst; public bool Staggered,Empowered,Sovereign;
    /// <summary>
    /// Moves the right hand. CharacterSolveHand adds it to the fingertip target, while the Hands
    /// path adds it per vertex through drawingRightHand.
    /// </summary>
    public Vector2 RightHandOffset;
    /// <summary>
    /// When set, the right hand skips idle sway, cast pullback and hit pullback, so the fingertip
    /// aims exactly at its offset target, limited only by the reach clamp.
    /// </summary>
    public bool RightHandTracking;
    /// <summary>
    /// Beat position where 0 gives the strongest pulse: PoseBossPoint uses (1-BeatPhase) cubed and
    /// Atmosphere uses it to the fourth power, both falling to 0 at 1.
    /// </summary>
    public float BeatPhase;
    public float SectionIntensity;
    /// <summary>
    /// In PoseBossPoint this squashes the boss vertically by up to 12% and lowers it by up to 55
    /// units without clamping; the finale effects clamp it to 0 to 1.
    /// </summary>
    public float BossFinaleProgress;
    public float DefeatVignette;
    /// <summary>
    /// Recoil amount that swings the boss arms by 22 degrees per unit, turns the torso back, shifts
    /// the body left by 30 and pushes the cloth sideways.
    /// </summary>
    public float ParryRecoil;
    /// <summary>
    /// Flags read by Vertex for every vertex. drawingRightHand adds RightHandOffset, and
    /// drawingBossArm rotates the point through PoseBossArm, with bossArmMirrored picking the side.
    /// Callers set them around a group of shapes and must clear them afterwards.
    /// </summary>
    bool drawingRightHand;
    bool drawingBossArm,bossArmMirrored;
    /// <summary>
    /// Largest horizontal sway and vertical hover of the whole boss, in art units.
    /// </summary>
    const float MaximumBossSway=36f,MaximumBossHover=14f;
    /// <summary>
    /// Art space is 1920 by 1080 with y pointing down. RingSegments is the number of segments in
    /// each ring layer.
    /// </summary>
    const float ArtWidth=1920,ArtHeight=1080,RingSegments=96,LandingRadius=76.98376f;
    /// <summary>
    /// Pivot for the torso turn and beat scale, and the centre of the jewel, the timing rings and
    /// the impact burst.
    /// </summary>
    static readonly Vector2 Chest=new Vector2(960,505);
    static readonly Color Cyan=C("83F3F2"),Gold=C("FFD693");
    /// <summary>
    /// Per-rebuild state set at the start of OnPopulateMesh. Every drawing helper writes into mesh,
    /// so the helpers work only during that call.
    /// </summary>
    UnityEngine.UI.VertexHelper mesh; Rect bounds; Color accent;

    /// <summary>
    /// Draws the boss back to front: cape, skirt, coat halves with their arms, torso plates and
    /// shoulders, collar, head, jewel and magic. Each later piece covers the earlier ones. Cloth,
    /// UpperArm and Forearm parts get their motion from CharacterBossDetailPoint, and Vertex then
    /// adds the shared body pose.
    /// </summary>
    void CharacterBoss()
    {
        // Arm motion here is applied per point by CharacterBossDetailPoint; if this flag stayed
        // set, Vertex would rotate the arm points a second time.
        drawingBossArm=false;
        // Variant%3 equal to 1 or 2 picks teal or wine. A remainder of 0, or the negative
        // remainders from a negative Variant, falls through to plain fabric.
        Color order=Variant%3==1?CharacterBossOrderTeal:Variant%3==2?CharacterBossOrderWine:CharacterBossFabric;
        Color highlight=Color.Lerp(order,CharacterBossFabricLight,.55f);
        Color magic=Color.Lerp(accent,CharacterBossSilver,.24f);
        Color trim=Sovereign?CharacterBossGoldLight:CharacterBossGold;

        CharacterBossFill(CharacterBossCape,CharacterBossShadow,CharacterBossCloth);
        CharacterBossOutline(CharacterBossCape,Alpha(CharacterBossSteel,.65f),CharacterBossEdgeWidth,CharacterBossCloth);
        // Pass 0 draws the authored left fold and seam, and pass 1 draws their mirror about x 960.
        for(int mirror=0;mirror<2;mirror++)
        {
            bool flip=mirror==1;
            CharacterBossFill(CharacterBossCapeFold,order,CharacterBossCloth,flip);
            CharacterBossSeam(new Vector2(833,478),new Vector2(817,638),new Vector2(796,802),
                new Vector2(769,868),CharacterBossSeamWidth,CharacterBossGoldDark,CharacterBossCloth,flip);
        }

        CharacterBossFill(CharacterBossSkirt,CharacterBossShadow,CharacterBossCloth);
        // The plain fill and the mirrored order-colour fill give the two halves of the skirt
        // different tones; the seam after them runs down the centre line.
        CharacterBossFill(CharacterBossSkirtFold,CharacterBossFabric,CharacterBossCloth);
        CharacterBossFill(CharacterBossSkirtFold,order,CharacterBossCloth,true);
        CharacterBossSeam(new Vector2(959,591),new Vector2(964,681),new Vector2(960,792),
            new Vector2(961,869),CharacterBossSeamWidth,CharacterBossSteelDark,CharacterBossCloth);

        // Each arm is drawn right after its coat half, so the coat lies under the arm and the
        // torso drawn next covers the arm's inner end.
        for(int side=0;side<2;side++)
        {
            bool mirror=side==1;
            CharacterBossFill(CharacterBossCoat,order,CharacterBossCloth,mirror);
            CharacterBossFill(CharacterBossCoatLight,highlight,CharacterBossCloth,mirror);
            CharacterBossSeam(new Vector2(905,558),new Vector2(900,667),new Vector2(888,786),new Vector2(870,826),
                2f,CharacterBossGoldDark,CharacterBossCloth,mirror);
            CharacterBossSeam(new Vector2(870,826),new Vector2(855,846),new Vector2(839,858),new Vector2(819,868),
                CharacterBossSeamWidth,trim,CharacterBossCloth,mirror);
            CharacterBossDrawArm(mirror,magic,trim);
        }

        // The torso and its plates use Still motion and move only with the body pose that Vertex
        // applies.
        CharacterBossFill(CharacterBossTorso,CharacterBossSteelDark);
        CharacterBossOutline(CharacterBossTorso,CharacterBossInk,2f);
        for(int side=0;side<2;side++)
        {
            bool right=side==1;
            CharacterBossFill(CharacterBossBreastplate,CharacterBossSteel,CharacterBossStill,right);
            CharacterBossFill(CharacterBossPlateBevel,CharacterBossSteelLight,CharacterBossStill,right);
            CharacterBossSeam(new Vector2(900,467),new Vector2(907,483),new Vector2(920,496),
                new Vector2(930,502),CharacterBossSeamWidth,CharacterBossInk,CharacterBossStill,right);
            CharacterBossFill(CharacterBossWaistPlate,CharacterBossSteel,CharacterBossStill,right);
            CharacterBossSeam(new Vector2(920,544),new Vector2(931,551),new Vector2(946,553),
                new Vector2(955,552),CharacterBossSeamWidth,CharacterBossSteelLight,CharacterBossStill,right);
            CharacterBossFill(CharacterBossStole,CharacterBossShadow,CharacterBossCloth,right);
            CharacterBossSeam(new Vector2(905,432),new Vector2(909,526),new Vector2(898,695),
                new Vector2(881,782),2f,trim,CharacterBossCloth,right);
            CharacterBossSeam(new Vector2(911,440),new Vector2(915,534),new Vector2(904,692),
                new Vector2(887,779),.8f,CharacterBossGoldDark,CharacterBossCloth,right);
            // Shoulders come after the plates and stole of the same side, so the pauldron overlaps
            // them.
            CharacterBossDrawShoulder(right,trim);
        }

        // The collar is a full-width outline. Its two edge seams are drawn one by one in different
        // steels, giving a lit left edge and a darker right edge.
        CharacterBossFill(CharacterBossCollar,CharacterBossInk);
        CharacterBossSeam(new Vector2(899,401),new Vector2(909,427),new Vector2(939,449),
            new Vector2(960,460),2f,CharacterBossSteelLight);
        CharacterBossSeam(new Vector2(1021,401),new Vector2(1011,427),new Vector2(981,449),
            new Vector2(960,460),2f,CharacterBossSteel);
        // Head, jewel and magic come last, so they sit above all the body layers.
        CharacterBossDrawHead(order,magic,trim);
        CharacterBossDrawJewel(magic,trim);
        CharacterBossDrawMagic(magic);
    }

    /// <summary>
    /// Gives the art-space point where the boss attack starts: the left palm mirrored to x 1126,
    /// rotated by the mirrored arm pose, then moved by PoseBossPoint. CharacterBossDetailPoint
    /// stops before the body pose that Vertex adds, so adding it here matches where the attack seal
    /// and palm diamond are drawn. The point is not converted into rect coordinates.
    /// </summary>
    Vector2 CharacterBossCastOrigin()
    {
        Vector2 palm=new Vector2(ArtWidth-CharacterBossLeftPalm.x,CharacterBossLeftPalm.y);
        return PoseBossPoint(PoseBossArm(palm,true));
    }

    /// <summary>
    /// Draws one boss arm. The upper sleeve and its seam use UpperArm motion and only bend across
    /// the elbow band. Everything from the forearm sleeve to the fingertips uses Forearm motion and
    /// turns rigidly about the shoulder pivot.
    /// </summary>
    void CharacterBossDrawArm(bool mirror,Color magic,Color trim)
    {
        CharacterBossFill(CharacterBossUpperSleeve,CharacterBossShadow,CharacterBossUpperArm,mirror);
        CharacterBossOutline(CharacterBossUpperSleeve,CharacterBossInk,CharacterBossEdgeWidth,
            CharacterBossUpperArm,mirror);
        CharacterBossSeam(new Vector2(814,455),new Vector2(805,479),new Vector2(804,496),
            new Vector2(809,512),3f,CharacterBossFabricLight,CharacterBossUpperArm,mirror);
        CharacterBossFill(CharacterBossForeSleeve,CharacterBossInk,CharacterBossForearm,mirror);
        CharacterBossFill(CharacterBossBracer,CharacterBossSteel,CharacterBossForearm,mirror);
        CharacterBossFill(CharacterBossBracerBevel,CharacterBossSteelLight,CharacterBossForearm,mirror);
        CharacterBossSeam(new Vector2(818,517),new Vector2(816,529),new Vector2(812,539),
            new Vector2(810,546),CharacterBossSeamWidth,CharacterBossSteelDark,CharacterBossForearm,mirror);
        CharacterBossFill(CharacterBossCuff,CharacterBossGoldDark,CharacterBossForearm,mirror);
        CharacterBossSeam(new Vector2(787,552),new Vector2(798,562),new Vector2(811,565),
            new Vector2(821,558),2f,trim,CharacterBossForearm,mirror);

        // Four fingers reuse one contour, shifted right by 7.5 per finger and vertically by 0, 4,
        // 1 and -6 to stagger the tips. The offset is added before posing, so the whole row turns
        // with the hand.
        for(int i=0;i<4;i++)
        {
            Vector2 offset=new Vector2(i*7.5f,i==0?0f:i==1?4f:i==2?1f:-6f);
            CharacterBossFill(CharacterBossFinger,i%2==0?CharacterBossSteelLight:CharacterBossSteel,
                CharacterBossForearm,mirror,offset);
            CharacterBossStroke(new Vector2(780,610)+offset,new Vector2(786,612)+offset,
                CharacterBossSeamWidth,CharacterBossSteelDark,CharacterBossForearm,mirror);
        }
        // The hand back is filled after the fingers so it covers their roots, and the thumb comes
        // after it.
        CharacterBossFill(CharacterBossHand,CharacterBossSteelDark,CharacterBossForearm,mirror);
        CharacterBossFill(CharacterBossHandPlate,CharacterBossSteelLight,CharacterBossForearm,mirror);
        CharacterBossFill(CharacterBossThumb,CharacterBossSteel,CharacterBossForearm,mirror);
        CharacterBossSeam(new Vector2(809,586),new Vector2(816,583),new Vector2(817,577),
            new Vector2(823,575),CharacterBossSeamWidth,CharacterBossSilver,CharacterBossForearm,mirror);
        CharacterBossStroke(new Vector2(790,582),new Vector2(801,585),CharacterBossSeamWidth,
            CharacterBossSilver,CharacterBossForearm,mirror);

        // The palm diamond is posed with the same motion as the hand, so it follows the arm; on
        // the mirrored arm this is the point the attack seal grows from.
        Vector2 palm=CharacterBossDetailPoint(CharacterBossLeftPalm,CharacterBossForearm,mirror);
        CharacterBossDiamond(palm,2.2f,Alpha(magic,.8f));
    }

    /// <summary>
    /// Pauldron layers use Still motion, so they stay on the body while the arm below them swings.
    /// Sovereign adds one more gold seam over the plate.
    /// </summary>
    void CharacterBossDrawShoulder(bool mirror,Color trim)
    {
        CharacterBossFill(CharacterBossShoulder,CharacterBossInk,CharacterBossStill,mirror);
        CharacterBossFill(CharacterBossShoulderInset,CharacterBossSteel,CharacterBossStill,mirror);
        CharacterBossFill(CharacterBossShoulderLip,CharacterBossSteelDark,CharacterBossStill,mirror);
        CharacterBossSeam(new Vector2(787,439),new Vector2(808,416),new Vector2(840,402),
            new Vector2(871,416),2f,CharacterBossSteelLight,CharacterBossStill,mirror);
        CharacterBossSeam(new Vector2(782,451),new Vector2(807,471),new Vector2(841,469),
            new Vector2(875,440),2f,trim,CharacterBossStill,mirror);
        CharacterBossSeam(new Vector2(812,440),new Vector2(825,428),new Vector2(843,422),
            new Vector2(854,424),CharacterBossSeamWidth,CharacterBossSteelDark,CharacterBossStill,mirror);
        CharacterBossDiamond(CharacterBossDetailPoint(new Vector2(839,417),CharacterBossStill,mirror),2f,CharacterBossGoldLight);
        if(Sovereign)
        {
            CharacterBossSeam(new Vector2(798,438),new Vector2(817,419),new Vector2(839,414),
                new Vector2(861,419),CharacterBossSeamWidth,CharacterBossGoldLight,CharacterBossStill,mirror);
        }
    }

    /// <summary>
    /// Builds the hood in layers, fill, outline, light side, dark opening and trim, then the mask
    /// face and its details on top.
    /// </summary>
    void CharacterBossDrawHead(Color order,Color magic,Color trim)
    {
        CharacterBossFill(CharacterBossHood,order);
        CharacterBossOutline(CharacterBossHood,CharacterBossInk,2f);
        CharacterBossFill(CharacterBossHoodLight,CharacterBossFabricLight);
        CharacterBossFill(CharacterBossHoodOpening,CharacterBossInk);
        CharacterBossFill(CharacterBossHoodTrim,CharacterBossGoldDark);
        // The same trim contour is drawn a second time mirrored in a darker steel, so the two
        // sides of the hood trim differ.
        CharacterBossFill(CharacterBossHoodTrim,CharacterBossSteelDark,CharacterBossStill,true);
        CharacterBossSeam(new Vector2(958,277),new Vector2(927,308),new Vector2(908,345),
            new Vector2(905,374),CharacterBossSeamWidth,trim);
        CharacterBossSeam(new Vector2(962,277),new Vector2(993,308),new Vector2(1012,345),
            new Vector2(1015,374),CharacterBossSeamWidth,CharacterBossSteelLight);

        CharacterBossFill(CharacterBossFace,CharacterBossMask);
        CharacterBossFill(CharacterBossFaceShade,CharacterBossMaskShade);
        CharacterBossOutline(CharacterBossFace,CharacterBossSteelDark,CharacterBossSeamWidth);
        // Brow, glowing eye, cheek highlight and jaw seam are drawn for the left side and then
        // mirrored. The eye uses the magic colour at 85% alpha.
        for(int side=0;side<2;side++)
        {
            bool right=side==1;
            CharacterBossFill(CharacterBossBrow,CharacterBossInk,CharacterBossStill,right);
            CharacterBossFill(CharacterBossEye,Alpha(magic,.85f),CharacterBossStill,right);
            CharacterBossFill(CharacterBossCheek,CharacterBossMaskLight,CharacterBossStill,right);
            CharacterBossSeam(new Vector2(943,382),new Vector2(947,388),new Vector2(952,393),
                new Vector2(957,395),.9f,CharacterBossMaskShade,CharacterBossStill,right);
        }
        CharacterBossSeam(new Vector2(958,343),new Vector2(957,351),new Vector2(954,360),
            new Vector2(955,367),1.5f,CharacterBossMaskLight);
        CharacterBossStroke(new Vector2(955,367),new Vector2(963,368),1f,CharacterBossSteelDark);
        CharacterBossSeam(new Vector2(954,382),new Vector2(958,381),new Vector2(962,381),
            new Vector2(966,382),1f,CharacterBossSteelDark);
        CharacterBossSeam(new Vector2(957,398),new Vector2(961,400),new Vector2(965,399),
            new Vector2(968,396),1f,CharacterBossMaskLight);
        // The forehead stone is two stacked diamonds at fixed points, a trim diamond of radius 4
        // and a silver core of radius 1.6.
        CharacterBossDiamond(new Vector2(960,297),4f,trim);
        CharacterBossDiamond(new Vector2(960,297),1.6f,CharacterBossSilver);
    }

    /// <summary>
    /// Builds the chest gem from four nested diamonds with radii from 29 down to 17, then two
    /// four-point facets, a highlight stroke and a glow. Four and Glow bypass the Dissolve fade in
    /// the CharacterBoss helpers, so their alpha is multiplied by powerFade here to fade with the
    /// rest.
    /// </summary>
    void CharacterBossDrawJewel(Color magic,Color trim)
    {
        CharacterBossDiamond(Chest,29f,CharacterBossInk);
        CharacterBossDiamond(Chest,24f,trim);
        CharacterBossDiamond(Chest,20.5f,CharacterBossSteelDark);
        CharacterBossDiamond(Chest,17f,Color.Lerp(magic,CharacterBossSteelDark,.25f));
        float powerFade=1f-Mathf.Clamp01(Dissolve);
        Four(Chest+new Vector2(0,-29),Chest+new Vector2(0,0),Chest+new Vector2(-10,9),Chest+new Vector2(-17,0),
            Alpha(CharacterBossSilver,powerFade),Alpha(magic,powerFade),Alpha(magic,powerFade),Alpha(magic,powerFade));
        Four(Chest,Chest+new Vector2(17,0),Chest+new Vector2(0,29),Chest+new Vector2(-10,9),
            Alpha(magic,powerFade),Alpha(magic,powerFade),Alpha(CharacterBossSteel,powerFade),Alpha(CharacterBossSteel,powerFade));
        CharacterBossStroke(Chest+new Vector2(0,-27),Chest+new Vector2(-13,-2),1.4f,CharacterBossMaskLight);
        // The glow brightens with Hit: Hit 1 and Dissolve 0 give alpha 0.11 plus 0.15, that is
        // 0.26, times the magic colour's own alpha.
        Glow(Chest,new Vector2(32,44),Alpha(magic,(.11f+Mathf.Clamp01(Hit)*.15f)*powerFade));
        CharacterBossSeam(new Vector2(927,558),new Vector2(941,565),new Vector2(979,565),
            new Vector2(993,558),3f,CharacterBossGoldDark);
    }

    /// <summary>
    /// Draws the charging seal on the mirrored palm during an attack, the finale seams, and the ash
    /// that rises while the boss dissolves.
    /// </summary>
    void CharacterBossDrawMagic(Color magic)
    {
        if(BossAttackProgress>=0f)
        {
            // Charge eases over the first 70% of the attack. At progress 0.35 it is 0.5, giving a
            // glow radius of 26.5, a seal radius of 15.5 and a core diamond of 3.5.
            float palm=Mathf.SmoothStep(0,1,Mathf.Clamp01(BossAttackProgress/.7f));
            // The mirrored arm's palm, the same point that CharacterBossCastOrigin reports before
            // the body pose is added.
            Vector2 origin=CharacterBossDetailPoint(CharacterBossLeftPalm,CharacterBossForearm,true);
            Glow(origin,Vector2.one*(19+palm*15),Alpha(magic,(.12f+palm*.09f)*(1-Mathf.Clamp01(Dissolve))));
            CharacterBossSeal(origin,10+palm*11,1.2f,Alpha(magic,.45f+palm*.35f));
            CharacterBossDiamond(origin,2+palm*3,CharacterBossMaskLight);
        }
        // Finale seams fade in with the clamped finale amount and are drawn on both sides of the
        // body.
        float finale=Mathf.Clamp01(BossFinaleProgress);
        if(finale>0f)
        {
            for(int side=0;side<2;side++)
            {
                bool right=side==1;
                CharacterBossSeam(new Vector2(935,481),new Vector2(919,466),new Vector2(924,442),
                    new Vector2(907,432),1.1f,Alpha(magic,finale*.65f),CharacterBossStill,right);
                CharacterBossSeam(new Vector2(925,539),new Vector2(933,582),new Vector2(909,601),
                    new Vector2(916,642),1f,Alpha(CharacterBossGoldLight,finale*.6f),CharacterBossCloth,right);
            }
        }
        // Without dissolve there is no ash; from here on Dissolve is positive and is clamped to 1.
        if(Dissolve<=0f)return;
        float dissolve=Mathf.Clamp01(Dissolve);
        for(int i=0;i<CharacterBossAshCount;i++)
        {
            // Index times the golden ratio fraction spreads the seeds evenly and repeats on every
            // rebuild. For i 0 the seed is 0.17, which puts the ash near x 897 and y 710 before
            // drift and rise.
            float seed=Frac(i*.618034f+.17f);
            float drift=Mathf.Sin(i*2.4f+Phase*.6f);
            // Each piece drifts sideways by up to 52 units and rises by 55 plus 5 per index,
            // scaled by dissolve.
            Vector2 p=new Vector2(865+seed*190+drift*dissolve*52,805-Frac(seed*7.1f)*460-dissolve*(55+i*5));
            // Size shrinks to 0 as dissolve reaches 1, and alpha, dissolve times (1-dissolve)
            // times 1.7, peaks at 0.425 when dissolve is 0.5. Diamond is called directly, so the
            // ash does not also get the Dissolve fade.
            Diamond(p,(1.3f+seed*2)*(1-dissolve),Alpha(CharacterBossSilver,dissolve*(1-dissolve)*1.7f));
        }
    }

    /// <summary>
    /// Returns the point after mirroring and part motion, before the body pose that Vertex adds.
    /// Mirroring comes first, so the arm motions use the pivot of the mirrored side.
    /// </summary>
    Vector2 CharacterBossDetailPoint(Vector2 point,int motion,bool mirror=false)
    {
        if(mirror)point.x=ArtWidth-point.x;
        if(motion==CharacterBossForearm) return PoseBossArm(point,mirror);
        if(motion==CharacterBossUpperArm)
        {
            // The pivot rotated about itself does not move, so this offset is only the strike push
            // from PoseBossArm. With the strike at its peak on the unmirrored side, a point at y
            // 478.5 gets half weight and moves by (-15,-7).
            Vector2 shoulder=new Vector2(mirror?1105f:815f,510);
            float elbow=Mathf.SmoothStep(0,1,Mathf.Clamp01((point.y-CharacterBossElbowTop)/
                CharacterBossElbowLength));
            return point+(PoseBossArm(shoulder,mirror)-shoulder)*elbow;
        }
        if(motion!=CharacterBossCloth)return point;
        // Weight is 0 down to y 540 and grows to 1 at y 900. A point at y 720 has weight 0.5, so
        // with the wave at 1 and ParryRecoil at 1 it moves by (11 plus 10) times 0.25, that is
        // 5.25 units.
        float weight=Mathf.Clamp01((point.y-CharacterBossClothStart)/CharacterBossClothLength);
        float wave=Mathf.Sin(Phase*1.4f-weight*2.6f);
        float impulse=ParryRecoil*10f+Hit*4f;
        point.x+=(wave*CharacterBossClothTravel+impulse)*weight*weight;
        // A small vertical ripple, up to 3 units, whose phase changes with the distance from the
        // chest centre line.
        point.y+=Mathf.Sin(Phase*1.6f+(point.x-Chest.x)*.014f)*3f*weight;
        // While dissolving, the lower cloth spreads away from the centre line by up to 5% of its
        // horizontal distance.
        point.x+=(point.x-Chest.x)*Mathf.Clamp01(Dissolve)*weight*.05f;
        return point;
    }

    /// <summary>
    /// Adds a contour's vertices, each moved by its motion after the offset is added, then its
    /// precomputed triangles shifted by the index of the first new vertex. Alpha is scaled by 1
    /// minus clamped Dissolve, so at full dissolve the shape stays in the mesh but is invisible.
    /// </summary>
    void CharacterBossFill(CharacterBossContour contour,Color tint,int motion=CharacterBossStill,
        bool mirror=false,Vector2 offset=default)
    {
        int first=mesh.currentVertCount;
        tint.a*=1-Mathf.Clamp01(Dissolve);
        for(int i=0;i<contour.Points.Length;i++)
        {
            Vertex(CharacterBossDetailPoint(contour.Points[i]+offset,motion,mirror),tint);
        }
        for(int i=0;i<contour.Triangles.Length;i+=3)
        {
            mesh.AddTriangle(first+contour.Triangles[i],first+contour.Triangles[i+1],
                first+contour.Triangles[i+2]);
        }
    }

    /// <summary>
    /// Strokes every edge of the sampled outline; the modulo makes the last point connect back to
    /// the first.
    /// </summary>
    void CharacterBossOutline(CharacterBossContour contour,Color tint,float width,
        int motion=CharacterBossStill,bool mirror=false)
    {
        for(int i=0;i<contour.Points.Length;i++)
        {
            CharacterBossStroke(contour.Points[i],contour.Points[(i+1)%contour.Points.Length],
                width,tint,motion,mirror);
        }
    }

    /// <summary>
    /// Only the two end points are posed, so a stroke stays straight between them even in cloth or
    /// arm motion.
    /// </summary>
    void CharacterBossStroke(Vector2 a,Vector2 b,float width,Color tint,
        int motion=CharacterBossStill,bool mirror=false)
    {
        tint.a*=1-Mathf.Clamp01(Dissolve);
        Line(CharacterBossDetailPoint(a,motion,mirror),CharacterBossDetailPoint(b,motion,mirror),width,tint);
    }

    /// <summary>
    /// Draws a cubic curve as six straight strokes from t 1/6 to 1, starting at a and ending
    /// exactly at d. Each sample is posed separately, so a seam on moving parts follows the motion.
    /// </summary>
    void CharacterBossSeam(Vector2 a,Vector2 b,Vector2 c,Vector2 d,float width,Color tint,
        int motion=CharacterBossStill,bool mirror=false)
    {
        Vector2 previous=a;
        for(int i=1;i<=CharacterBossCurveSamples;i++)
        {
            float ratio=i/(float)CharacterBossCurveSamples;
            Vector2 next=CharacterBossBezier(a,b,c,d,ratio);
            CharacterBossStroke(previous,next,width,tint,motion,mirror);
            previous=next;
        }
    }

    /// <summary>
    /// Faded by Dissolve but not posed: callers that need motion pass an already posed point, as
    /// CharacterBossDrawArm and CharacterBossDrawShoulder do.
    /// </summary>
    void CharacterBossDiamond(Vector2 point,float radius,Color tint)
    {
        Diamond(point,radius,Alpha(tint,1-Mathf.Clamp01(Dissolve)));
    }

    /// <summary>
    /// Circle of 40 line segments around a centre that is already posed; Vertex still adds the body
    /// pose to every segment.
    /// </summary>
    void CharacterBossSeal(Vector2 center,float radius,float width,Color tint)
    {
        tint.a*=1-Mathf.Clamp01(Dissolve);
        for(int i=0;i<CharacterBossSealSegments;i++)
        {
            float first=i*Mathf.PI*2/CharacterBossSealSegments;
            float second=(i+1)*Mathf.PI*2/CharacterBossSealSegments;
            Line(center+new Vector2(Mathf.Cos(first),Mathf.Sin(first))*radius,
                center+new Vector2(Mathf.Cos(second),Mathf.Sin(second))*radius,width,tint);
        }
    }

    /// <summary>
    /// Bernstein form of a cubic Bézier: t 0 gives a, t 1 gives d, and b and c pull the curve
    /// without being passed through.
    /// </summary>
    static Vector2 CharacterBossBezier(Vector2 a,Vector2 b,Vector2 c,Vector2 d,float t)
    {
        float inverse=1-t;
        return a*(inverse*inverse*inverse)+b*(3*inverse*inverse*t)+
            c*(3*inverse*t*t)+d*(t*t*t);
    }

    /// <summary>
    /// Samples a closed chain of cubic segments and triangulates it by ear clipping. Only
    /// curves.Length/6 whole segments are read, and any extra numbers are ignored. Each segment
    /// stores samples at t 0 to 5/6, so its end point is left for the next segment, and the closing
    /// end is not repeated. The cuff's 4 segments give 24 points and 22 triangles.
    /// </summary>
    static CharacterBossContour CharacterBossCurve(float x,float y,params float[] curves)
    {
        int segments=curves.Length/6;
        int points=segments*CharacterBossCurveSamples;
        Vector2[] contour=new Vector2[points];
        Vector2 start=new Vector2(x,y);
        for(int i=0;i<segments;i++)
        {
            int source=i*6;
            Vector2 control=new Vector2(curves[source],curves[source+1]);
            Vector2 control2=new Vector2(curves[source+2],curves[source+3]);
            Vector2 end=new Vector2(curves[source+4],curves[source+5]);
            for(int sample=0;sample<CharacterBossCurveSamples;sample++)
            {
                contour[i*CharacterBossCurveSamples+sample]=CharacterBossBezier(start,control,control2,end,
                    sample/(float)CharacterBossCurveSamples);
            }
            start=end;
        }

        int[] order=new int[points];
        int[] finishedTriangles=new int[(points-2)*3];
        // Twice the signed area. Its sign gives the winding, and counterclockwise turns every
        // later test into one rule that works for either winding.
        float signedArea=0f;
        for(int i=0;i<points;i++)
        {
            order[i]=i;
            signedArea+=Cross(contour[i],contour[(i+1)%points]);
        }
        float counterclockwise=signedArea>=0f?1f:-1f;
        // The guard of points squared bounds the outer loop even if ears keep being found, and
        // result counts the indices written so far.
        int remaining=points,result=0,guard=points*points;
        while(remaining>2&&guard-->0)
        {
            bool clipped=false;
            for(int i=0;i<remaining;i++)
            {
                int previous=order[(i+remaining-1)%remaining],current=order[i],next=order[(i+1)%remaining];
                Vector2 pp=contour[previous],pc=contour[current],pn=contour[next];
                // A corner counts as convex only if its turn is clearly in the winding direction.
                // Reflex or nearly straight corners are skipped so no flipped or zero-area
                // triangle is made.
                float orientation=Cross(pc-pp,pn-pc)*counterclockwise;
                if(orientation<=.0001f)continue;
                bool insideAnotherPoint=false;
                // The ear is rejected if any other remaining point lies strictly inside the
                // candidate triangle. Points on its edges do not block it.
                for(int test=0;test<remaining;test++)
                {
                    int candidate=order[test];
                    if(candidate==previous||candidate==current||candidate==next)continue;
                    Vector2 c=contour[candidate];
                    if(Cross(pc-pp,c-pp)*counterclockwise>.0001f&&
                        Cross(pn-pc,c-pc)*counterclockwise>.0001f&&
                        Cross(pp-pn,c-pn)*counterclockwise>.0001f){insideAnotherPoint=true;break;}
                }
                if(insideAnotherPoint)continue;
                finishedTriangles[result++]=previous;
                finishedTriangles[result++]=current;
                finishedTriangles[result++]=next;
                // Removing the ear shifts the later order entries down by one, so the next pass
                // sees the shortened polygon.
                for(int move=i;move<remaining-1;move++)order[move]=order[move+1];
                remaining--;
                clipped=true;
                break;
            }
            // When a full pass finds no ear, clipping stops and the rest is handled by the fan
            // below.
            if(!clipped)break;
        }
        // The fan fills the remaining polygon with remaining minus 2 triangles. With one triangle
        // per clipped ear, the total is always points minus 2, which exactly fills
        // finishedTriangles.
        if(remaining>2)
        {
            for(int i=1;i<remaining-1;i++)
            {
                finishedTriangles[result++]=order[0];
                finishedTriangles[result++]=order[i];
                finishedTriangles[result++]=order[i+1];
            }
        }
        return new CharacterBossContour(contour,finishedTriangles);
    }

    /// <summary>
    /// Places one player arm: shoulder, fingertip target, idle and cast motion, then a two-bone
    /// solve for the elbow. The hand frame starts at the clamped wrist and points along the finger
    /// direction, so the fingertip lies 170 units further on and moves off the target once the
    /// reach clamp applies.
    /// </summary>
    CharacterArmPose CharacterSolveHand(bool right)
    {
        Vector2 shoulder=new Vector2(right?ArtWidth-CharacterShoulderInset:CharacterShoulderInset,
            CharacterShoulderHeight);
        // Only the right hand adds RightHandOffset to its target; the left always aims at its
        // neutral point.
        Vector2 target=new Vector2(right?CharacterNeutralRightTipX:CharacterNeutralLeftTipX,
            CharacterNeutralTipHeight)+(right?RightHandOffset:Vector2.zero);
        float progress=right?RightCastProgress:LeftCastProgress;
        // Cast motion rises and falls as a sine: 0 at progress 0, 1 at 0.5 and 0 again at 1. A
        // negative progress gives no cast motion.
        float cast=progress<0?0:Mathf.Sin(Mathf.Clamp01(progress)*Mathf.PI);
        bool tracked=right&&RightHandTracking;
        Vector2 direction=(target-shoulder).normalized;
        // A target on the shoulder makes the normalized direction zero, so a fixed diagonal
        // pointing up and inward is used instead.
        if(direction.sqrMagnitude<.5f)direction=new Vector2(right?-.6f:.6f,-.8f);
        // Untracked hands sway by up to 2.5 and 3.2 units, pull back along the arm by up to 9 for
        // a cast and 6 for a hit, and the direction is measured again from the moved target.
        if(!tracked)
        {
            float sway=Phase*1.45f+(right?.8f:2.1f);
            target+=new Vector2(Mathf.Sin(sway)*2.5f,Mathf.Cos(sway*.83f)*3.2f);
            target-=direction*(cast*9f+Mathf.Clamp01(Hit)*6f);
            // During a cast the left hand also moves 10 units right and 15 units up at its peak,
            // since y points down.
            if(!right)target+=new Vector2(cast*10f,-cast*15f);
            direction=(target-shoulder).normalized;
        }
        if(!right)
        {
            // The left hand's finger direction turns by -9 degrees at rest, easing to -2 at the
            // cast peak, with a wobble of 1.5 degrees.
            float turn=(-9f+cast*7f+Mathf.Sin(Phase*1.1f)*1.5f)*Mathf.Deg2Rad;
            direction=new Vector2(direction.x*Mathf.Cos(turn)-direction.y*Mathf.Sin(turn),
                direction.x*Mathf.Sin(turn)+direction.y*Mathf.Cos(turn));
        }
        // The wrist lies 170 units back from the fingertip along the finger direction.
        Vector2 wrist=target-direction*CharacterFingertipLength;
        Vector2 toWrist=wrist-shoulder;
        float length=toWrist.magnitude;
        Vector2 reach=length>.001f?toWrist/length:direction;
        // Reach is clamped to 52 to 418. A clamped wrist keeps its direction from the shoulder but
        // moves along it.
        length=Mathf.Clamp(length,CharacterMinimumWristReach,CharacterMaximumWristReach);
        Vector2 reachable=shoulder+reach*length;
        // Law of cosines: along is the elbow's distance along the reach line and height its
        // distance off it. For a wrist 350 away, along is (42025 minus 50625 plus 122500) divided
        // by 700, about 162.7, and height is about 124.7.
        float along=(CharacterUpperArmLength*CharacterUpperArmLength-
            CharacterForearmLength*CharacterForearmLength+length*length)/(2*length);
        float height=Mathf.Sqrt(Mathf.Max(0,CharacterUpperArmLength*CharacterUpperArmLength-along*along));
        // The perpendicular is flipped for the right arm, so both elbows bend to the same side
        // relative to their own arm.
        Vector2 normal=new Vector2(-reach.y,reach.x)*(right?1:-1);
        Vector2 elbow=shoulder+reach*along+normal*height;
        return new CharacterArmPose
        {
            Shoulder=shoulder,Elbow=elbow,
            Hand=new CharacterPartFrame
            {
                Origin=reachable,Forward=direction,
                Across=new Vector2(-direction.y,direction.x)*(right?1:-1)
            }
        };
    }

    /// <summary>
    /// Solves and draws the left hand, then the right. drawingRightHand stays false because
    /// RightHandOffset is already in the solved pose, and setting it would shift the right hand
    /// twice.
    /// </summary>
    void CharacterHands()
    {
        drawingRightHand=false;
        CharacterDrawHand(false,CharacterSolveHand(false));
        CharacterDrawHand(true,CharacterSolveHand(true));
        drawingRightHand=false;
    }

    /// <summary>
    /// Fingertip of the solved pose in art space, the same point where CharacterDrawHand puts its
    /// fingertip glow.
    /// </summary>
    Vector2 CharacterHandCastOrigin(bool right)
    {
        CharacterArmPose pose=CharacterSolveHand(right);
        return pose.Hand.Point(0,CharacterFingertipLength);
    }

    /// <summary>
    /// Builds a frame from one joint toward the next. Across is flipped for the right arm, so local
    /// x outlines mirror without separate art. Joints at the same spot give a zero forward vector.
    /// </summary>
    static CharacterPartFrame CharacterBoneFrame(Vector2 from,Vector2 to,bool right)
    {
        Vector2 forward=(to-from).normalized;
        return new CharacterPartFrame
        {
            Origin=from,Forward=forward,
            Across=new Vector2(-forward.y,forward.x)*(right?1:-1)
        };
    }

    /// <summary>
    /// Draws one player arm from its solved pose: the upper-arm shapes in the shoulder-to-elbow
    /// frame, the forearm in the elbow-to-wrist frame, and the hand in the wrist frame. The order
    /// of calls is the stacking order, so each piece covers the ones before it.
    /// </summary>
    void CharacterDrawHand(bool right,CharacterArmPose pose)
    {
        // Empowered overrides both hands with Gold; otherwise the right hand uses its violet magic
        // and the left uses Cyan.
        Color magic=Empowered?Gold:right?CharacterRightMagic:Cyan;
        CharacterPartFrame upper=CharacterBoneFrame(pose.Shoulder,pose.Elbow,right);
        CharacterPartFrame fore=CharacterBoneFrame(pose.Elbow,pose.Hand.Origin,right);
        CharacterPartFrame wrist=pose.Hand;

        // Upper sleeve and pauldron.
        CharacterShape(upper,CharacterUpperSleeve,CharacterInk,CharacterInk);
        CharacterShape(upper,CharacterUpperLeather,CharacterLeatherLight,CharacterLeatherDark);
        CharacterShape(upper,CharacterUpperPanel,CharacterLeather,CharacterLeatherDark);
        CharacterLocalLine(upper,-42,10,-32,160,2f,Alpha(CharacterTrim,.5f));
        CharacterLocalLine(upper,32,25,30,155,1.2f,Alpha(CharacterSteelLight,.22f));

        // Leather sleeve, steel bracer and compact forearm guards; the whole
        // forearm turns automatically with the bone rather than only the wrist.
        CharacterShape(fore,CharacterForeSleeve,CharacterInk,CharacterLeatherDark);
        CharacterEllipse(fore,new Vector2(0,5),new Vector2(45,29),CharacterSteel,CharacterSteelShadow);
        CharacterEllipse(fore,new Vector2(0,7),new Vector2(33,19),CharacterLeather,CharacterLeatherDark);
        CharacterLocalLine(fore,-29,4,23,8,2f,Alpha(CharacterTrim,.55f));
        CharacterShape(fore,CharacterBracerRim,CharacterTrim,CharacterTrimShadow);
        CharacterShape(fore,CharacterBracerFace,CharacterSteel,CharacterSteelShadow);
        CharacterShape(fore,CharacterBracerInlay,CharacterLeather,CharacterLeatherDark);
        CharacterLocalLine(fore,-32,46,-28,177,2.2f,Alpha(CharacterSteelLight,.8f));
        CharacterLocalLine(fore,30,51,23,176,1.4f,Alpha(CharacterTrimLight,.55f));
        CharacterLocalLine(fore,-12,61,-9,163,1.4f,Alpha(magic,.46f));
        CharacterLocalLine(fore,-9,163,-2,175,1.4f,Alpha(magic,.46f));
        CharacterEllipse(fore,new Vector2(-29,46),Vector2.one*3,CharacterTrimLight,CharacterTrimShadow);
        CharacterEllipse(fore,new Vector2(28,47),Vector2.one*3,CharacterTrimLight,CharacterTrimShadow);
        CharacterEllipse(fore,new Vector2(-21,187),Vector2.one*2.8f,CharacterTrimLight,CharacterTrimShadow);

        // Palm, fingers, ribbed knuckles, thumb and a polished black centre.
        CharacterDrawThumb(wrist,right);
        // The thumb and curled fingers are drawn before the palm, so the palm outline hides where
        // they join it.
        CharacterDrawCurledFingers(wrist);
        CharacterShape(wrist,CharacterPalmOutline,CharacterInk,CharacterInk);
        CharacterShape(wrist,CharacterPalmLeather,CharacterLeatherLight,CharacterLeatherDark);
        // Extended fingers come after the palm leather but before the palm plate, so the plate
        // covers their roots.
        CharacterDrawExtendedFingers(wrist,right);
        CharacterShape(wrist,CharacterPalmPlateRim,CharacterTrim,CharacterTrimShadow);
        CharacterShape(wrist,CharacterPalmPlate,CharacterSteel,CharacterSteelShadow);
        CharacterLocalLine(wrist,-25,35,-25,48,1.5f,Alpha(CharacterSteelLight,.8f));
        CharacterLocalLine(wrist,-25,48,-15,57,1.5f,Alpha(CharacterSteelLight,.8f));
        // Knuckles sit along the top edge of the palm, from x -20 to 39, each with an ink rim and
        // a highlight stroke.
        CharacterKnuckle(wrist,-20,68,11,8);
        CharacterKnuckle(wrist,0,71,11,8);
        CharacterKnuckle(wrist,23,64,10,8);
        CharacterKnuckle(wrist,39,47,8,7);
        // The palm centre is a trim ring around a dark core, with a small magic diamond drawn from
        // four strokes.
        CharacterEllipse(wrist,new Vector2(-5,44),new Vector2(11,13),CharacterTrim,CharacterTrimShadow);
        CharacterEllipse(wrist,new Vector2(-5,44),new Vector2(8,10),CharacterInk,CharacterSteelShadow);
        CharacterLocalLine(wrist,-5,37,-10,44,1.5f,magic);
        CharacterLocalLine(wrist,-10,44,-5,50,1.5f,magic);
        CharacterLocalLine(wrist,-5,50,0,43,1.5f,Alpha(magic,.65f));
        CharacterLocalLine(wrist,0,43,-5,37,1.5f,Alpha(magic,.65f));

        // The cuff is drawn last among the hand parts so it covers the joint between forearm and
        // palm.
        CharacterShape(wrist,CharacterCuffOutline,CharacterInk,CharacterInk);
        CharacterShape(wrist,CharacterCuffRim,CharacterTrimLight,CharacterTrimShadow);
        CharacterShape(wrist,CharacterCuffFace,CharacterSteel,CharacterSteelShadow);
        CharacterLocalLine(wrist,-39,-11,-35,3,2.2f,CharacterSteelLight);
        CharacterLocalLine(wrist,-29,-20,32,-20,1.5f,Alpha(CharacterTrimLight,.75f));
        CharacterLocalLine(wrist,-31,17,28,17,1.5f,Alpha(CharacterTrimLight,.6f));
        CharacterEllipse(wrist,new Vector2(-33,-5),Vector2.one*3.6f,CharacterTrimLight,CharacterTrimShadow);
        CharacterEllipse(wrist,new Vector2(33,-5),Vector2.one*3.6f,CharacterTrimLight,CharacterTrimShadow);
        CharacterLocalLine(wrist,-17,-14,-17,10,2f,Alpha(magic,.65f));
        CharacterLocalLine(wrist,18,-14,18,10,2f,Alpha(magic,.4f));

        // Fingertip magic glows while a cast is in progress.
        float progress=right?RightCastProgress:LeftCastProgress;
        float pulse=progress<0?0:Mathf.Sin(Mathf.Clamp01(progress)*Mathf.PI);
        // A tracked right hand adds 0.1 to the glow alpha.
        float tracking=right&&RightHandTracking?.1f:0f;
        Vector2 tip=wrist.Point(0,CharacterFingertipLength);
        // At the cast peak (pulse 1) the fingertip glow has radius 37 and alpha 0.29, or 0.39 when
        // tracked; at rest it has radius 23 and alpha 0.11.
        Glow(tip,Vector2.one*(23+pulse*14),Alpha(magic,.11f+pulse*.18f+tracking));
        CharacterEllipse(wrist,new Vector2(0,168),new Vector2(3,2),CharacterMagicWhite,magic);
        if(pulse>0)
        {
            // Two spark strokes past the fingertip, which grow longer and brighter with the pulse.
            CharacterLocalLine(wrist,0,172,-2,179+pulse*13,1.2f,Alpha(magic,pulse*.7f));
            CharacterLocalLine(wrist,-2,179+pulse*13,1,187+pulse*17,.8f,Alpha(magic,pulse*.35f));
        }
    }

    /// <summary>
    /// Draws the thumb as two digit segments, palm to root and root to tip, with a steel plate
    /// capsule and a root knuckle on top. The root and tip differ slightly between the left and
    /// right hands, which keeps the mirrored hands from being exact copies.
    /// </summary>
    void CharacterDrawThumb(CharacterPartFrame frame,bool right)
    {
        Vector2 root=right?new Vector2(-55,59):new Vector2(-59,55);
        Vector2 tip=right?new Vector2(-61,85):new Vector2(-73,77);
        CharacterDigit(frame,new Vector2(-32,31),root,26);
        CharacterDigit(frame,root,tip,22);
        CharacterCapsule(frame,root+new Vector2(-1,4),tip,15,CharacterSteel,CharacterSteelShadow);
        CharacterEllipse(frame,root,new Vector2(10,8),CharacterSteel,CharacterLeatherDark);
        CharacterLocalLine(frame,root.x-7,root.y+1,root.x+7,root.y-2,2f,CharacterInk);
    }

    /// <summary>
    /// Each of the two curled fingers is three digit segments that loop back toward the palm, plus
    /// a steel knuckle at the bend and crease lines.
    /// </summary>
    void CharacterDrawCurledFingers(CharacterPartFrame frame)
    {
        CharacterDigit(frame,new Vector2(36,37),new Vector2(50,59),19);
        CharacterDigit(frame,new Vector2(50,59),new Vector2(55,47),18);
        CharacterDigit(frame,new Vector2(55,47),new Vector2(39,39),17);
        CharacterEllipse(frame,new Vector2(50,58),new Vector2(8,7),CharacterSteel,CharacterSteelShadow);
        CharacterLocalLine(frame,45,52,55,53,2,CharacterInk);

        CharacterDigit(frame,new Vector2(19,58),new Vector2(28,82),23);
        CharacterDigit(frame,new Vector2(28,82),new Vector2(40,73),22);
        CharacterDigit(frame,new Vector2(40,73),new Vector2(25,57),21);
        CharacterEllipse(frame,new Vector2(29,81),new Vector2(10,8),CharacterSteel,CharacterSteelShadow);
        CharacterLocalLine(frame,23,75,34,77,2.4f,CharacterInk);
        CharacterLocalLine(frame,35,69,42,66,1.8f,Alpha(CharacterTrim,.8f));
    }

    /// <summary>
    /// The right hand's two extended fingers are straight from the palm to y 151 and y 160, each
    /// with three plates. The left hand's fingers bend at two joints, with capsule plates along
    /// them, and both still end near the fingertip line at y 160.
    /// </summary>
    void CharacterDrawExtendedFingers(CharacterPartFrame frame,bool right)
    {
        if(right)
        {
            CharacterDigit(frame,new Vector2(-20,71),new Vector2(-20,151),20);
            CharacterDigit(frame,new Vector2(0,74),new Vector2(0,160),20);
            CharacterFingerPlate(frame,-20,78,99);
            CharacterFingerPlate(frame,-20,106,127);
            CharacterFingerPlate(frame,-20,134,151);
            CharacterFingerPlate(frame,0,81,105);
            CharacterFingerPlate(frame,0,112,135);
            CharacterFingerPlate(frame,0,142,160);
        }
        else
        {
            CharacterDigit(frame,new Vector2(-20,70),new Vector2(-24,110),20);
            CharacterDigit(frame,new Vector2(-24,110),new Vector2(-18,132),20);
            CharacterDigit(frame,new Vector2(-18,129),new Vector2(-18,147),20);
            CharacterDigit(frame,new Vector2(0,73),new Vector2(6,112),20);
            CharacterDigit(frame,new Vector2(6,112),new Vector2(0,135),20);
            CharacterDigit(frame,new Vector2(0,130),new Vector2(0,160),20);
            CharacterCapsule(frame,new Vector2(-21,82),new Vector2(-24,102),14,CharacterSteel,CharacterSteelShadow);
            CharacterCapsule(frame,new Vector2(-23,116),new Vector2(-19,128),14,CharacterSteel,CharacterSteelShadow);
            CharacterFingerPlate(frame,-18,136,147);
            CharacterCapsule(frame,new Vector2(1,84),new Vector2(5,104),14,CharacterSteel,CharacterSteelShadow);
            CharacterCapsule(frame,new Vector2(5,118),new Vector2(1,131),14,CharacterSteel,CharacterSteelShadow);
            CharacterFingerPlate(frame,0,142,160);
        }
    }

    /// <summary>
    /// An ink capsule with a leather capsule 4 units narrower on top, which leaves a 2-unit dark
    /// rim on each side.
    /// </summary>
    void CharacterDigit(CharacterPartFrame frame,Vector2 from,Vector2 to,float width)
    {
        CharacterCapsule(frame,from,to,width,CharacterInk,CharacterInk);
        CharacterCapsule(frame,from,to,width-4,CharacterLeatherLight,CharacterLeatherDark);
    }

    /// <summary>
    /// Steel finger plate along local x from one y to another, with a highlight stroke on one side
    /// and a trim line just before its start.
    /// </summary>
    void CharacterFingerPlate(CharacterPartFrame frame,float x,float from,float to)
    {
        CharacterCapsule(frame,new Vector2(x,from),new Vector2(x,to),14,CharacterSteel,CharacterSteelShadow);
        CharacterLocalLine(frame,x-4,from,x-4,to-2,1.2f,Alpha(CharacterSteelLight,.7f));
        CharacterLocalLine(frame,x-6,from-3,x+6,from-3,1.2f,Alpha(CharacterTrim,.8f));
    }

    /// <summary>
    /// A dark ellipse 1.5 units larger on each radius sits under the steel one to act as its
    /// outline.
    /// </summary>
    void CharacterKnuckle(CharacterPartFrame frame,float x,float y,float width,float height)
    {
        CharacterEllipse(frame,new Vector2(x,y),new Vector2(width+1.5f,height+1.5f),
            CharacterInk,CharacterInk);
        CharacterEllipse(frame,new Vector2(x,y),new Vector2(width,height),
            CharacterSteel,CharacterSteelShadow);
        CharacterLocalLine(frame,x-width*.6f,y+height*.5f,x+width*.4f,
            y+height*.65f,1.1f,Alpha(CharacterSteelLight,.7f));
    }

    /// <summary>
    /// Both end points are given in frame coordinates, x across and y along, and converted to art
    /// space before the straight line is drawn.
    /// </summary>
    void CharacterLocalLine(CharacterPartFrame frame,float ax,float ay,float bx,float by,
        float width,Color tint)
    {
        Line(frame.Point(ax,ay),frame.Point(bx,by),width,tint);
    }

    /// <summary>
    /// Fills a local outline as a fan from its vertex average, then adds a transparent ring 0.65
    /// units outside it for a soft edge. The fan assumes every outline point can be seen from that
    /// average, which holds for these outlines. The colour shades from light to shade across the
    /// shape.
    /// </summary>
    void CharacterShape(CharacterPartFrame frame,Vector2[] outline,Color light,Color shade)
    {
        Vector2 center=Vector2.zero;
        float minimum=float.MaxValue,maximum=float.MinValue;
        for(int i=0;i<outline.Length;i++)
        {
            center+=outline[i];
            // The shading axis is x plus 0.12y in local space. The lowest value gets the light
            // colour and the highest gets the shade, and the range is at least 1 so a degenerate
            // outline does not divide by zero.
            float position=outline[i].x+outline[i].y*.12f;
            minimum=Mathf.Min(minimum,position);maximum=Mathf.Max(maximum,position);
        }
        center/=outline.Length;
        float range=Mathf.Max(1,maximum-minimum);
        int first=mesh.currentVertCount;
        Vertex(frame.Point(center),Color.Lerp(light,shade,(center.x+center.y*.12f-minimum)/range));
        for(int i=0;i<outline.Length;i++)
        {
            Vector2 p=outline[i];
            Color color=Color.Lerp(light,shade,(p.x+p.y*.12f-minimum)/range);
            Vertex(frame.Point(p),color);
            Vertex(frame.Point(p+(p-center).normalized*CharacterEdgeSoftness),Alpha(color,0));
        }
        for(int i=0;i<outline.Length;i++)
        {
            // Vertex layout: the centre, then for each outline point an inner vertex and its
            // feathered outer vertex. Each step adds one fan triangle and two feather-strip
            // triangles.
            int current=first+1+i*2,next=first+1+((i+1)%outline.Length)*2;
            mesh.AddTriangle(first,current,next);
            mesh.AddTriangle(current,current+1,next+1);
            mesh.AddTriangle(current,next+1,next);
        }
    }

    /// <summary>
    /// A rounded bar between two local points, built as two half circles joined by straight sides,
    /// with the same soft edge and fan as CharacterShape. It needs from and to to differ, because
    /// along is normalized.
    /// </summary>
    void CharacterCapsule(CharacterPartFrame frame,Vector2 from,Vector2 to,float width,
        Color light,Color shade)
    {
        Vector2 along=(to-from).normalized,across=new Vector2(-along.y,along.x);
        float radius=width*.5f;
        Vector2 middle=(from+to)*.5f;
        int first=mesh.currentVertCount;
        Vertex(frame.Point(middle),Color.Lerp(light,shade,.5f));
        // 18 rim points: indices 0 to 8 sweep a half circle around from and 9 to 17 around to, so
        // the straight sides join the ends of the two caps.
        int sides=CharacterCurveSegments*2+2;
        for(int i=0;i<sides;i++)
        {
            bool bottom=i>CharacterCurveSegments;
            float angle=(bottom?i-CharacterCurveSegments-1:i)*Mathf.PI/CharacterCurveSegments;
            Vector2 normal=bottom
                ?-across*Mathf.Cos(angle)+along*Mathf.Sin(angle)
                :across*Mathf.Cos(angle)-along*Mathf.Sin(angle);
            Vector2 point=(bottom?to:from)+normal*radius;
            // Shading uses the local normal's x. In local space the across-negative side is light
            // and the across-positive side is shade, so mirrored hands shade in the same local
            // way.
            float side=Mathf.Clamp01(.5f+normal.x*.5f);
            Color color=Color.Lerp(light,shade,side);
            Vertex(frame.Point(point),color);
            Vertex(frame.Point(point+normal*CharacterEdgeSoftness),Alpha(color,0));
        }
        for(int i=0;i<sides;i++)
        {
            int current=first+1+i*2,next=first+1+((i+1)%sides)*2;
            mesh.AddTriangle(first,current,next);
            mesh.AddTriangle(current,current+1,next+1);
            mesh.AddTriangle(current,next+1,next);
        }
    }

    /// <summary>
    /// Ellipse of 20 segments with an axis-aligned local radius, shaded left to right in local x
    /// and feathered like the other hand shapes.
    /// </summary>
    void CharacterEllipse(CharacterPartFrame frame,Vector2 center,Vector2 radius,
        Color light,Color shade)
    {
        int first=mesh.currentVertCount;
        Vertex(frame.Point(center),Color.Lerp(light,shade,.5f));
        for(int i=0;i<CharacterEllipseSegments;i++)
        {
            float angle=i*Mathf.PI*2/CharacterEllipseSegments;
            Vector2 normal=new Vector2(Mathf.Cos(angle),Mathf.Sin(angle));
            Vector2 point=center+Vector2.Scale(normal,radius);
            Color color=Color.Lerp(light,shade,.5f+normal.x*.5f);
            Vertex(frame.Point(point),color);
            Vertex(frame.Point(point+normal*CharacterEdgeSoftness),Alpha(color,0));
        }
        for(int i=0;i<CharacterEllipseSegments;i++)
        {
            int current=first+1+i*2,next=first+1+((i+1)%CharacterEllipseSegments)*2;
            mesh.AddTriangle(first,current,next);
            mesh.AddTriangle(current,current+1,next+1);
            mesh.AddTriangle(current,next+1,next);
        }
    }

    /// <summary>
    /// Public access to the boss attack origin. The point is in the 1920 by 1080 art space with y
    /// down, not in the rect's local space.
    /// </summary>
    public Vector2 GetBossCastOrigin()
    {
        return CharacterBossCastOrigin();
    }

    /// <summary>
    /// Rotates a point about the left shoulder pivot at x 815 or, mirrored, at x 1105 (1920 minus
    /// 815). The rotation uses the standard formula in y-down art space, and mirroring flips the
    /// angle's sign so both arms move symmetrically.
    /// </summary>
    Vector2 PoseBossArm(Vector2 point,bool mirror)
    {
        Vector2 shoulder=new Vector2(mirror?1105f:815f,510f);
        // The attack charges over the first 70% of its progress and strikes over the last 30%; the
        // strike is a sine that peaks at progress 0.85.
        float cast=BossAttackProgress<0f?0f:Mathf.SmoothStep(0,1,Mathf.Clamp01(BossAttackProgress/.7f));
        float strike=BossAttackProgress<.7f?0f:
            Mathf.Sin(Mathf.Clamp01((BossAttackProgress-.7f)/.3f)*Mathf.PI);
        // Angle in degrees: 108 times charge, minus 38 times strike, plus a 5-degree idle wobble
        // and 22 per unit of ParryRecoil. Progress 0.35 gives 54, progress 0.85 gives 70, and
        // progress 1 holds at 108.
        float angle=(mirror?-1f:1f)*(cast*108f-strike*38f+Mathf.Sin(Phase*2.2f)*5f+ParryRecoil*22f)*Mathf.Deg2Rad;
        Vector2 local=point-shoulder;
        Vector2 rotated=shoulder+new Vector2(local.x*Mathf.Cos(angle)-local.y*Mathf.Sin(angle),
            local.x*Mathf.Sin(angle)+local.y*Mathf.Cos(angle));
        // At the strike peak the posed point is also pushed outward by 30 units and lifted by 14
        // units.
        return rotated+new Vector2((mirror?1f:-1f)*strike*30f,
            -strike*14f);
    }

    /// <summary>
    /// Applies the shared body pose about Chest: a small torso turn, a beat scale, the finale
    /// squash, then sway, hover, hit and recoil offsets. Vertex applies it to every Enemy vertex,
    /// and CharacterBossCastOrigin applies it by hand to match.
    /// </summary>
    Vector2 PoseBossPoint(Vector2 point)
    {
        // Pulse is 1 at BeatPhase 0 and falls off as a cube. With BeatPhase 0 and SectionIntensity
        // 1 the scale reaches 1.012, while BeatPhase 1 leaves the scale at 1.
        float pulse=Mathf.Pow(1f-Mathf.Clamp01(BeatPhase),3f);
        Vector2 local=point-Chest;
        // Turn in degrees: a 1.5-degree idle sway, minus 5 per unit of ParryRecoil, plus 2 per
        // unit of Hit.
        float torsoTurn=(Mathf.Sin(Phase*1.35f)*1.5f-ParryRecoil*5f+Hit*2f)*Mathf.Deg2Rad;
        float scale=1f+pulse*(.006f+SectionIntensity*.006f);
        local=new Vector2(local.x*Mathf.Cos(torsoTurn)-local.y*Mathf.Sin(torsoTurn),
            local.x*Mathf.Sin(torsoTurn)+local.y*Mathf.Cos(torsoTurn))*scale;
        // The finale compresses heights about the chest by up to 12%.
        local.y*=1f-BossFinaleProgress*.12f;
        // Sway of up to 36 and hover of up to 14 units. Hit pushes the body right by 10 and up by
        // 12, ParryRecoil left by 30, and the finale down by 55.
        return Chest+local+new Vector2(Mathf.Sin(Phase*1.15f)*MaximumBossSway+Hit*10-ParryRecoil*30,
            Mathf.Sin(Phase*1.8f)*MaximumBossHover-Hit*12+BossFinaleProgress*55);
    }

    // Gem instances use these points rather than guessing from fixed hand art.
    public Vector2 GetGemOrigin(bool rightHand) { return CharacterHandCastOrigin(rightHand); }

    /// <summary>Requests the procedural art to be rebuilt.</summary>
    public void RefreshGeometry()
    {
        // Marks the vertices dirty so the canvas calls OnPopulateMesh on its next update; changed
        // public fields show nothing until this is called.
        SetVerticesDirty();
    }

    /// <summary>
    /// True when a local rectangle point lands on the enemy's body, arms or head.
    /// </summary>
    public bool ContainsEnemyPoint(Vector2 localPoint)
    {
        // Maps the local point into art space, flipping y so it points down. The rect's centre
        // maps to (960,540).
        Rect rect=rectTransform.rect;
        float x=(localPoint.x-rect.xMin)/rect.width*ArtWidth;
        float y=(rect.yMax-localPoint.y)/rect.height*ArtHeight;
        float dx=x-Chest.x,dy=y-555f;
        // Body ellipse centred at (960,555) with radii 172 and 305. The rect centre gives dx 0 and
        // dy -15, so it counts as body.
        bool body=dx*dx/172/172+dy*dy/305/305<=1;
        // Arm band from y 410 to 535, with a half-width that narrows from 230 to 170. At y 420 the
        // limit is about 225.2, so a point 210 from centre is inside.
        bool arms=y>=410&&y<=535&&
            Mathf.Abs(dx)<=Mathf.Lerp(230,170,(y-410)/125);
        // Head box from y 220 up to, but not including, y 310, within 85 units of centre. All
        // three regions are fixed art-space shapes and do not include the sway, hover or arm pose
        // applied to the drawn boss.
        bool head=y>=220&&y<310&&Mathf.Abs(dx)<85;
        return body||arms||head;
    }

    /// <summary>
    /// Rebuilds the mesh for the selected layer. Clear comes first so the output holds only this
    /// layer's geometry, and mesh and bounds are stored for Vertex and every helper.
    /// </summary>
    protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper vh)
    {
        vh.Clear(); mesh=vh; bounds=GetPixelAdjustedRect();
        // Staggered forces Gold; otherwise Variant%3 picks one of three accents, and negative
        // remainders take the last one.
        accent=Staggered?Gold:Variant%3==1?C("8AF4E6"):Variant%3==2?C("F2A3E8"):C("A6A0FF");
        switch(Layer)
        {
            case ArtLayer.Cathedral: Cathedral(); break;
            case ArtLayer.Enemy: CharacterBoss(); break;
            case ArtLayer.Hands: CharacterHands(); break;
            case ArtLayer.Atmosphere: Atmosphere(); break;
            case ArtLayer.Timing: Timing(); break;
            case ArtLayer.Impact: Impact(); break;
        }
    }

    /// <summary>
    /// Draws the static backdrop: a vertical gradient, a central arched window with its panes,
    /// mirrored side arches and pillars, the floor with perspective lines and rubble, then dark
    /// bands at the top and bottom. Nothing here reads the animation fields.
    /// </summary>
    void Cathedral()
    {
        // Full-art gradient from the top colour to the bottom colour; everything else in this
        // layer is drawn over it.
        GradientQuad(0,0,ArtWidth,ArtHeight,C("070B19"),C("10182C"));

        // Central arched window with its tinted panes and light shaft.
        Poly(C("18233B"),690,650,690,300,747,207,860,130,960,64,1060,130,1173,207,1230,300,1230,650);
        Poly(C("0B1022"),715,650,715,310,770,226,885,145,960,94,1035,145,1150,226,1205,310,1205,650);
        Poly(C("15263F"),756,630,756,330,804,252,945,155,945,630);
        Poly(C("1C2345"),975,155,1116,252,1164,330,1164,630,975,630);
        Poly(C("2B315C"),792,337,871,260,940,211,911,358,840,425);
        Poly(C("203A51"),989,211,1083,283,1127,350,1043,411,1008,324);
        Poly(C("395074",.45f),821,313,900,248,869,328,807,373);
        Poly(C("66508D",.32f),1005,347,1087,310,1125,385,1047,462);
        // The light shaft fades from its faint top edge under the window to fully clear at y 960.
        GradientPoly(C("91B1FA",.035f),C("91B1FA",0),new Vector2(842,270),new Vector2(1090,270),
            new Vector2(1450,960),new Vector2(420,960));

        // Receding archways, pillars and vault ribs on both sides.
        for(int side=0;side<2;side++)
        {
            // Side 0 draws the authored left wall and side 1 its mirror; SidePoly and SideLine
            // flip x about 1920.
            bool mirror=side==1;
            SidePoly(mirror,C("0A1020"),0,0,520,0,560,645,0,960);
            // Three arches, each 185 units further in and 66 lower at the top, with an outer
            // frame, a dark opening and two thin highlight strips.
            for(int n=0;n<3;n++)
            {
                float x=72+n*185,top=95+n*66;
                SidePoly(mirror,C("131D32"),x,900,x,top+150,x+35,top+60,x+80,top,x+122,top+60,
                    x+154,top+150,x+154,800);
                SidePoly(mirror,C("080E1C"),x+18,855,x+18,top+160,x+44,top+85,x+80,top+35,x+116,top+85,
                    x+136,top+160,x+136,800);
                SidePoly(mirror,C("26364D",.6f),x+8,top+170,x+15,top+170,x+15,850,x+8,865);
                SidePoly(mirror,C("30405B",.35f),x+77,top+66,x+82,top+60,x+82,710,x+77,712);
            }
            SidePoly(mirror,C("18223A"),0,0,130,0,130,898,0,973);
            SidePoly(mirror,C("0C1425"),130,0,172,0,165,876,130,898);
            SidePoly(mirror,C("30405B",.5f),115,0,124,0,124,880,115,885);
            SidePoly(mirror,C("1B2940"),335,0,405,0,414,757,340,801);
            SidePoly(mirror,C("0B1223"),405,0,439,0,447,738,414,757);
            SidePoly(mirror,C("344361",.5f),345,0,352,0,360,774,351,778);
            SidePoly(mirror,C("23304B"),555,0,608,0,608,680,555,710);
            SidePoly(mirror,C("111A2E"),608,0,639,0,639,669,608,680);
            SidePoly(mirror,C("435074",.4f),560,0,565,0,565,693,560,696);
            SidePoly(mirror,C("2B3550"),539,679,629,651,650,681,542,722);
            SidePoly(mirror,C("1B2940"),321,771,435,718,465,751,309,824);
            SideLine(mirror,new Vector2(132,220),new Vector2(610,0),15,C("25314B"));
            SideLine(mirror,new Vector2(409,175),new Vector2(753,0),10,C("27314E"));
            SideLine(mirror,new Vector2(609,147),new Vector2(844,0),8,C("293552"));
            // A jagged dark band along the top of each side wall, drawn last so it covers the tops
            // of the pillars.
            SidePoly(mirror,C("080D1C"),0,0,510,0,482,48,424,33,394,72,280,49,260,100,138,90,95,139,0,155);
        }

        // Floor, its perspective lines and the rubble in the foreground.
        Poly(C("0D1526"),0,945,700,647,1220,647,ArtWidth,945,ArtWidth,ArtHeight,0,ArtHeight);
        // Eleven lines fan from points 40 apart near y 650 to points 320 apart at the bottom. The
        // outermost ones end past the art edges, at x -640 and 2560.
        for(int i=-5;i<=5;i++)Line(new Vector2(960+i*40,650),new Vector2(960+i*320,ArtHeight),1.3f,C("3D4D68",.32f));
        Glow(new Vector2(960,820),new Vector2(360,50),C("6659A0",.16f));
        Poly(C("0A1020"),0,926,84,866,155,888,197,841,243,860,286,817,363,835,418,801,490,825,
            542,809,628,864,700,903,500,ArtHeight,0,ArtHeight);
        Poly(C("0A1020"),ArtWidth,926,1852,859,1771,886,1733,840,1680,867,1641,812,1568,834,1514,806,
            1454,833,1373,812,1303,876,1237,912,1460,ArtHeight,ArtWidth,ArtHeight);
        Line(new Vector2(293,819),new Vector2(359,836),2,C("526079",.28f));
        Line(new Vector2(1568,834),new Vector2(1641,812),2,C("526079",.28f));
        // The top band darkens downward from the top edge and the bottom band darkens toward the
        // bottom edge.
        GradientQuad(0,0,ArtWidth,190,C("030710",.8f),C("030710",0));
        GradientQuad(0,900,ArtWidth,ArtHeight,C("030710",0),C("030710",.95f));
    }

    /// <summary>
    /// Draws a polygon-based enemy with variant accessories, mirrored shoulders and arms, a hood
    /// with glowing eyes, a crown, a chest gem and state effects. The arm polygons rotate through
    /// drawingBossArm, and all geometry here goes through the Enemy-layer pose in Vertex when Layer
    /// is Enemy.
    /// </summary>
    void Enemy()
    {
        // Dress and lace colours follow Variant%3 like the accent; meridian blends lace 45% toward
        // the accent.
        Color dress=Variant%3==1?C("173B46"):Variant%3==2?C("3E264B"):C("2F264F");
        Color lace=Variant%3==1?C("35596A"):Variant%3==2?C("694464"):C("5D4C85");
        Color meridian=UnityEngine.Color.Lerp(lace,accent,.45f),ink=C("111224");
        Glow(new Vector2(960,540),new Vector2(310,370),Alpha(accent,.09f));
        Glow(new Vector2(960,850),new Vector2(260,36),C("00030C",.75f));
        // Variant 1 adds a mirrored pair of dark shapes beside the shoulders, each with an accent
        // stroke.
        if(Variant%3==1)
        {
            Poly(C("102B37"),821,405,768,311,786,432,727,401,776,500,859,536);
            Poly(C("102B37"),1099,405,1152,311,1134,432,1193,401,1144,500,1061,536);
            Line(new Vector2(774,335),new Vector2(792,443),2,Alpha(accent,.5f));
            Line(new Vector2(1146,335),new Vector2(1128,443),2,Alpha(accent,.5f));
        }
        // Variant 2 adds a mirrored pair of lace shapes with meridian inner edges beside the top
        // of the head.
        if(Variant%3==2)
        {
            Poly(lace,901,296,847,253,832,193,867,223,889,202,887,248,922,270);
            Poly(lace,1019,296,1073,253,1088,193,1053,223,1031,202,1033,248,998,270);
            Poly(meridian,832,193,847,253,864,266,855,237);
            Poly(meridian,1088,193,1073,253,1056,266,1065,237);
        }
        // Sovereign adds a larger mirrored pair of dark shapes with meridian strokes that reach
        // further out from the shoulders.
        if(Sovereign)
        {
            Poly(C("27213F"),872,385,791,325,809,391,700,354,735,414,677,429,749,471,824,527);
            Poly(C("27213F"),1048,385,1129,325,1111,391,1220,354,1185,414,1243,429,1171,471,1096,527);
            Line(new Vector2(700,354),new Vector2(808,402),3,meridian);
            Line(new Vector2(1220,354),new Vector2(1112,402),3,meridian);
        }
        // A dark silhouette of the whole figure is drawn first, and the dress and its shading
        // panels sit inside it.
        Poly(C("0A0D1B"),919,269,1001,269,1068,372,1188,411,1166,503,1104,565,1147,831,
             1087,816,1116,893,1022,868,986,906,953,871,894,900,862,861,803,889,829,806,
             774,825,817,560,747,502,730,410,852,372);
        Poly(dress,872,452,1049,452,1087,589,1131,850,1069,816,1088,869,1012,849,984,885,
             957,851,898,880,879,839,827,864,847,779,812,803,851,568);
        Poly(UnityEngine.Color.Lerp(dress,Color.black,.34f),944,534,968,563,949,855,899,878,905,701);
        Poly(UnityEngine.Color.Lerp(dress,Color.black,.48f),990,557,1020,548,1091,858,1023,839);
        Poly(UnityEngine.Color.Lerp(dress,accent,.13f),886,543,924,567,881,824,838,852);
        Poly(UnityEngine.Color.Lerp(dress,accent,.18f),1009,566,1043,545,1098,825,1051,790);
        Poly(C("15152C"),950,585,975,581,992,862,975,876,953,843);
        Line(new Vector2(886,602),new Vector2(858,790),2,Alpha(meridian,.56f));
        Line(new Vector2(1044,601),new Vector2(1071,790),2,Alpha(meridian,.56f));
        // Shoulders, posed arms and side plates on both sides.
        for(int side=0;side<2;side++)
        {
            // Each pass draws one side; the first is the authored left side and the second its
            // mirror.
            bool right=side==1;
            SidePoly(right,ink,871,373,838,351,819,397,739,374,755,420,708,442,763,471,747,513,830,527,876,473);
            SidePoly(right,lace,868,394,837,377,825,422,761,404,779,443,743,449,795,474,786,496,841,492,883,449);
            SidePoly(right,meridian,868,394,837,377,825,422,761,404,779,417,835,441,846,407);
            SidePoly(right,C("24253F"),779,456,825,468,851,451,833,488,786,496);
            SideLine(right,new Vector2(760,443),new Vector2(805,461),2,Alpha(accent,.75f));
            // The next four polygons form the arm. Vertex rotates them about the matching shoulder
            // through PoseBossArm, and the flag is cleared again right after them so the side
            // plates stay fixed.
            drawingBossArm=true;
            bossArmMirrored=right;
            SidePoly(right,C("1D2038"),807,503,842,501,858,573,835,619,807,594,792,551);
            SidePoly(right,lace,803,507,834,504,844,553,821,572,796,548);
            SidePoly(right,meridian,796,549,821,572,809,592,787,568);
            SidePoly(right,C("8A87AB"),809,586,827,591,838,625,830,639,821,615,817,643,808,642,805,615,
                798,635,789,630,793,605);
            drawingBossArm=false;
            SidePoly(right,C("383450"),883,421,941,447,941,512,902,550,869,498);
            SidePoly(right,lace,887,425,934,449,920,478,880,467);
            SidePoly(right,meridian,887,425,934,449,921,450,883,437);
            SidePoly(right,C("222039"),884,481,922,489,940,511,910,527,889,513);
            SideLine(right,new Vector2(889,489),new Vector2(918,501),2,Alpha(accent,.6f));
            SidePoly(right,lace,901,538,935,526,953,552,921,575,898,562);
            SidePoly(right,C("8071A0"),899,562,921,575,951,554,937,575,918,584);
            SidePoly(right,C("29243F"),909,583,944,578,932,668,891,707);
            SideLine(right,new Vector2(916,598),new Vector2(902,664),2,Alpha(accent,.5f));
        }
        // Hood, masked face and glowing eyes.
        Poly(ink,877,359,895,281,928,233,960,214,992,233,1025,281,1043,359,1017,413,960,447,903,413);
        // Hood layers go from the outer ink to the dark opening, then the mask, its shaded half,
        // the eye sockets, the eye glows and bright eye cores, the nose, and five mouth bars.
        Poly(lace,883,353,905,284,938,243,960,230,982,243,1015,284,1037,353,1008,392,960,415,912,392);
        Poly(C("17172D"),905,347,928,281,960,259,992,281,1015,347,991,390,960,419,929,390);
        Poly(C("040A16"),916,338,941,293,960,280,979,293,1004,338,984,382,960,402,936,382);
        Poly(C("6C6884"),930,331,945,318,960,326,975,318,990,331,983,358,976,362,974,384,960,395,
             946,384,944,362,937,358);
        Poly(C("313048"),960,326,975,318,990,331,983,358,976,362,974,384,960,395);
        Poly(C("13182A"),934,338,951,341,950,351,938,348);
        Poly(C("13182A"),986,338,969,341,970,351,982,348);
        Glow(new Vector2(943,344),new Vector2(27,17),Alpha(accent,.55f));
        Glow(new Vector2(977,344),new Vector2(27,17),Alpha(accent,.55f));
        Poly(accent,933,339,952,343,950,347,938,345);
        Poly(accent,987,339,968,343,970,347,982,345);
        Poly(C("F0FFFF"),937,341,949,343,949,345,939,344);
        Poly(C("F0FFFF"),983,341,971,343,971,345,981,344);
        Poly(C("181A2C"),960,346,954,365,964,365);
        // Five mouth bars 5 units apart, 2 wide, with heights 6, 7, 8, 7 and 6.
        for(int i=0;i<5;i++)Quad(948+i*5,373,2,8-Mathf.Abs(i-2),C("111524"));
        // Crown and collar.
        Poly(meridian,903,282,884,235,916,251,918,204,943,239,960,181,977,239,1002,204,1004,251,
             1036,235,1017,282,986,268,960,251,934,268);
        // The crown points come first in meridian, then a lace band over their base, then an
        // accent stone.
        Poly(lace,903,282,916,260,934,268,960,251,986,268,1004,260,1017,282,980,291,960,278,940,291);
        Poly(accent,960,227,968,246,960,261,952,246);
        Line(new Vector2(906,298),new Vector2(889,350),2,Alpha(accent,.7f));
        Line(new Vector2(1014,298),new Vector2(1031,350),2,Alpha(accent,.7f));
        Poly(C("15152A"),920,407,960,430,1000,407,989,454,960,478,931,454);
        Poly(meridian,920,407,960,430,1000,407,986,422,960,443,934,422);
        // The chest glow brightens with Hit, from alpha 0.26 up to 0.51 of the accent.
        Glow(Chest,new Vector2(91,99),Alpha(accent,.26f+Hit*.25f));
        Poly(ink,960,457,993,500,960,549,927,500);
        Poly(meridian,960,463,987,500,960,541,933,500);
        Poly(accent,960,474,977,502,960,530,943,502);
        Poly(C("ECFFFF"),960,474,961,504,950,511,943,502);
        Poly(Alpha(C("FFFFFF"),.35f),961,504,977,502,960,530);
        // Past a small threshold, a second, larger hit glow uses the player's magic colour, Gold
        // when Empowered and Cyan otherwise.
        if(Hit>.01f)Glow(Chest,new Vector2(180,190),Alpha(Empowered?Gold:Cyan,Hit*.35f));
        // The boss attack lifts, draws back and drives forward with the beat.
        if(BossAttackProgress>=0f)
        {
            // The staff point is posed as part of the mirrored arm, so it follows the same lift,
            // pullback and strike as the arm polygons, with Vertex adding the body pose.
            Vector2 staff=PoseBossArm(new Vector2(1102,608),true);
            // Charge grows over the first 70% of the attack: the glow radius goes from 35 to 80
            // and the ring radius from 22 to 45.
            float charge=Mathf.Clamp01(BossAttackProgress/.7f);
            Glow(staff,Vector2.one*(35+charge*45),Alpha(Gold,.25f+charge*.3f));
            Ring(staff,22+charge*23,3,Alpha(Gold,.9f));
            Diamond(staff,9+charge*8,C("FFF1D5"));
        }
        // The finale draws seven strokes from points down the chest that alternate sides and
        // lengthen with fade, plus two rings that shrink toward the chest.
        if(BossFinaleProgress>0f)
        {
            float fade=Mathf.Clamp01(BossFinaleProgress);
            for(int i=0;i<7;i++)
            {
                // The origins step 20 to the right and 34 down from (900,365), so i 3 sits 38
                // units above the chest centre.
                Vector2 bell=Chest+new Vector2((i-3)*20,-140+i*34);
                Vector2 tip=bell+new Vector2((i%2==0?1:-1)*(30+fade*45),40);
                Line(bell,tip,2+fade*3,Alpha(Gold,fade));
                Line(tip,tip+new Vector2(-20,60*fade),2,Alpha(Cyan,fade));
            }
            // The rings shrink from radius 285 and 310 to 95 and 110 as fade goes from 0 to 1.
            Ring(Chest,Mathf.Lerp(285,95,fade),5,Alpha(Gold,fade));
            Ring(Chest,Mathf.Lerp(310,110,fade),2,Alpha(Cyan,fade*.75f));
            Glow(Chest,Vector2.one*(80+fade*100),Alpha(Gold,fade*.35f));
        }
        // 24 diamonds rise and scatter as Dissolve grows. The sine-hash seed is fixed per index,
        // so each particle keeps its path between rebuilds.
        if(Dissolve>0)
        {
            for(int i=0;i<24;i++)
            {
                float seed=Frac(Mathf.Sin(i*42.7f)*1245.3f),x=800+seed*320,
                    y=280+Frac(seed*7.3f)*520-Dissolve*(90+i*5);
                Diamond(new Vector2(x+Mathf.Sin(i)*Dissolve*130,y),2+seed*6,Alpha(accent,1-Dissolve));
            }
        }
    }

    /// <summary>
    /// Draws a simpler pair of player hands from fixed polygons: a forearm from DrawPlayerForearm,
    /// then a mirrored gauntlet, a fingertip glow and four wavering strands for each side.
    /// </summary>
    void Hands()
    {
        for(int side=0;side<2;side++)
        {
            bool right=side==1;
            // The forearm helper adds RightHandOffset itself, so the flag is off while it runs; it
            // is then turned on so the right gauntlet polygons move by the same offset in Vertex.
            drawingRightHand=false;
            Color magic=Empowered?Gold:side==0?Cyan:C("BF9CFF");
            DrawPlayerForearm(right,magic);
            drawingRightHand=right;
            SidePoly(right,C("57617B"),221,920,254,875,325,846,352,866,342,902,271,942);
            SidePoly(right,C("27384F"),240,919,266,891,323,865,341,877,330,891,271,924);
            SidePoly(right,C("7E88A1"),253,878,280,843,316,831,349,846,355,875,328,898,292,912,268,894);
            SidePoly(right,C("45526E"),285,851,315,840,343,853,339,874,314,893,286,899,271,881);
            SidePoly(right,C("1E2D46"),286,861,310,849,333,860,327,879,299,891,279,881);
            SidePoly(right,C("8A93AA"),277,856,263,828,256,799,261,784,272,789,280,817,296,839);
            SidePoly(right,C("63738F"),292,841,288,809,294,770,307,748,320,747,321,758,309,782,310,817,315,834);
            SidePoly(right,C("8C97AF"),311,835,325,804,349,780,371,774,380,780,376,789,357,795,340,818,333,847);
            SidePoly(right,C("7685A1"),330,846,351,828,377,818,399,823,402,834,394,839,374,836,356,849,345,862);
            SidePoly(right,C("98A1B4"),343,867,366,867,388,876,395,891,389,901,378,897,371,886,351,886,332,893);
            SideLine(right,new Vector2(299,782),new Vector2(310,785),3,C("1A2842"));
            SideLine(right,new Vector2(341,804),new Vector2(350,814),3,C("1A2842"));
            SideLine(right,new Vector2(369,829),new Vector2(373,838),3,C("1A2842"));
            SidePoly(right,magic,305,855,317,861,312,877,300,883,294,870);
            // The glow sits at the same neutral fingertip points that CharacterSolveHand uses, and
            // it rises by 20 units with Hit.
            Vector2 sideTip=new Vector2(right?1570:350,740-Hit*20);
            Glow(sideTip,new Vector2(105+Hit*60,110+Hit*60),Alpha(magic,.2f+Hit*.25f));
            Diamond(sideTip,13+Hit*7,magic);
            Diamond(sideTip,5+Hit*3,C("E6FFFF"));
            // Four short strands above the fingertip, 22 units apart, bob by up to 22 units at
            // phases offset by their index.
            for(int i=0;i<4;i++)
            {
                float x=319+i*22,y=744-Mathf.Sin(Phase*1.3f+i)*22;
                SideLine(right,new Vector2(x,y+18),new Vector2(x+7,y),1.2f,Alpha(magic,.45f));
            }
        }
        drawingRightHand=false;
    }

    /// <summary>
    /// Draws a forearm as thick lines from elbow to wrist and from wrist to a hand point below the
    /// art. The left elbow at (295,910) gives a wrist at (180,1120) and a hand point at (130,1320).
    /// The hand's y is at least 1180, so when the offset lifts the wrist to 920 the hand still sits
    /// at 1180.
    /// </summary>
    void DrawPlayerForearm(bool right,Color magic)
    {
        Vector2 offset=right?RightHandOffset:Vector2.zero;
        Vector2 elbow=new Vector2(right?1625f:295f,910)+offset;
        float side=right?1:-1;
        Vector2 wristCenter=elbow+new Vector2(side*115,210);
        Vector2 handCenter=new Vector2(wristCenter.x+side*50,Mathf.Max(1180,wristCenter.y+200));

        // Lines are drawn back to front: the dark hand line, then the dark forearm outline, the
        // sleeve over it, a light stripe and a thin magic line on opposite sides of the axis.
        Line(wristCenter,handCenter,155,C("080F20"));
        Line(elbow,wristCenter,126,C("030916"));
        Line(elbow,wristCenter,104,C("24314A"));
        Vector2 axis=new Vector2(side*27,-7);
        Line(elbow+axis,wristCenter+axis,24,C("3B4B66"));
        Line(elbow-axis,wristCenter-axis,3,Alpha(magic,.65f));
    }

    /// <summary>
    /// Draws two side glows that grow with SectionIntensity and the beat, plus 42 drifting motes.
    /// Every input is deterministic, so the motes stay in place between rebuilds at the same Phase.
    /// </summary>
    void Atmosphere()
    {
        float intensity=Mathf.Clamp01(SectionIntensity);
        float pulse=Mathf.Pow(1-Mathf.Clamp01(BeatPhase),4f);
        // The colour shifts from the calm hue to the intense one as SectionIntensity goes from 0
        // to 1.
        Color colour=Color.Lerp(C("6674B0"),C("B469A4"),intensity);
        for(int side=0;side<2;side++)
        {
            float x=side==0?180:1740;
            Glow(new Vector2(x,520),new Vector2(420,600),Alpha(colour,.07f+intensity*.13f+pulse*.035f));
        }
        for(int i=0;i<42;i++)
        {
            // Sine-hash seeds give each mote a fixed position, speed and brightness.
            float seedX=Frac(Mathf.Sin(i*127.1f+7.1f)*4375.58f);
            float seedY=Frac(Mathf.Sin(i*311.7f+2.4f)*1863.37f);
            float x=150+seedX*1620+Mathf.Sin(Phase*.3f+i)*14;
            // Motes rise 3 to 10 units per unit of Phase; Repeat wraps their height into y 180 to
            // 950, so they reappear at the bottom.
            float y=180+Mathf.Repeat(seedY*770-Phase*(3+seedX*7),770);
            float light=(.12f+seedY*.27f)*(.65f+Mathf.Sin(Phase+i)*.35f);
            // Every fourth mote is gold and the rest cyan, and their brightness flickers between
            // 30% and 100% of the base.
            Diamond(new Vector2(x,y),1+seedY*1.7f,Alpha(i%4==0?Gold:Cyan,light));
        }
    }

    /// <summary>
    /// Draws the fixed landing ring and, while a note approaches, a closing ring plus a glow in the
    /// final tenth of the approach.
    /// </summary>
    void Timing()
    {
        Color lane=Staggered?Gold:Cyan;
        Ring(Chest,LandingRadius,2.2f,Alpha(lane,.76f));
        if(Approach<0)return;
        // The approach ring closes from radius 195 to the landing radius, so Approach 0.5 gives
        // about 136.
        float radius=Mathf.Lerp(195,LandingRadius,Mathf.Clamp01(Approach));
        Ring(Chest,radius,10,Alpha(lane,.09f));
        Ring(Chest,radius,2.5f,Alpha(lane,.94f));
        // The glow fades in over Approach 0.9 to 1 and reaches alpha 0.08 of the lane colour at 1.
        if(Approach>.9f)Glow(Chest,new Vector2(100,100),Alpha(lane,(Approach-.9f)*.8f));
    }

    /// <summary>
    /// Draws the hit burst while Burst is positive and the defeat vignette while DefeatVignette is
    /// positive; both can appear in the same frame.
    /// </summary>
    void Impact()
    {
        if(Burst>0)
        {
            Color color=Empowered?Gold:Cyan,white=C("FFFFFF");
            // Burst falls from 1 toward 0 as the effect plays, so outward rises from 0 to 1. The
            // glow widens from radius 75 to 265 while it fades.
            float outward=1-Burst;
            Glow(Chest,Vector2.one*(75+outward*190),Alpha(color,Burst*.3f));
            for(int i=0;i<16;i++)
            {
                // Sixteen spokes with a small angular offset. Their start radius grows from 45 by
                // 100 plus 0, 24 or 48 depending on the index, and their length shrinks with
                // Burst.
                float angle=i*Mathf.PI*2/16+.13f,length=45+outward*(100+i%3*24);
                Vector2 direction=new Vector2(Mathf.Cos(angle),Mathf.Sin(angle));
                Line(Chest+direction*length,
                    Chest+direction*(length+Burst*(18+i%4*6)),1.5f+Burst,Alpha(color,Burst));
                // Every other spoke adds a diamond at 78% of its start radius that shrinks with
                // Burst.
                if(i%2==0)Diamond(Chest+direction*(length*.78f),Burst*4,Alpha(white,Burst));
            }
        }
        // Four gradient bands 150 units deep along the edges, opaque at the edge and clear inward.
        // The side bands cover the corners and the top and bottom bands fill between them, with a
        // peak alpha of 0.3.
        if(DefeatVignette>0)
        {
            Color shade=Alpha(C("F17F98"),Mathf.Clamp01(DefeatVignette)*.3f),clear=Alpha(C("F17F98"),0);
            Four(new Vector2(0,0),new Vector2(150,0),new Vector2(150,ArtHeight),new Vector2(0,ArtHeight),
                shade,clear,clear,shade);
            Four(new Vector2(1770,0),new Vector2(ArtWidth,0),new Vector2(ArtWidth,ArtHeight),
                new Vector2(1770,ArtHeight),clear,shade,shade,clear);
            Four(new Vector2(150,0),new Vector2(1770,0),new Vector2(1770,150),new Vector2(150,150),
                shade,shade,clear,clear);
            Four(new Vector2(150,930),new Vector2(1770,930),new Vector2(1770,ArtHeight),
                new Vector2(150,ArtHeight),clear,clear,shade,shade);
        }
    }

    /// <summary>
    /// Draws a ring as three bands of 96 segments: a 1.1-unit inner feather from clear to tint, a
    /// solid band of the given width, and a 1.1-unit outer feather back to clear. The landing ring
    /// with width 2.2 is solid from about 75.9 to 78.1.
    /// </summary>
    void Ring(Vector2 center,float radius,float width,Color tint)
    {
        for(int layer=0;layer<3;layer++)
        {
            float inner=radius-width*.5f+(layer-1)*1.1f,outer=layer==1?radius+width*.5f:inner+1.1f;
            if(layer==2){inner=radius+width*.5f;outer=inner+1.1f;}
            for(int i=0;i<RingSegments;i++)
            {
                float a=i*Mathf.PI*2/RingSegments,b=(i+1)*Mathf.PI*2/RingSegments;
                Vector2 a0=new Vector2(Mathf.Cos(a),Mathf.Sin(a)),b0=new Vector2(Mathf.Cos(b),Mathf.Sin(b));
                Color clear=Alpha(tint,0);
                Four(center+a0*inner,center+b0*inner,center+b0*outer,center+a0*outer,
                    layer==0?clear:tint,layer==0?clear:tint,layer==2?clear:tint,layer==2?clear:tint);
            }
        }
    }
    /// <summary>
    /// Radial gradient ellipse: the centre has the full tint and 41 rim vertices are clear. The
    /// 41st repeats the first so the 40 fan triangles close.
    /// </summary>
    void Glow(Vector2 center,Vector2 radius,Color tint)
    {
        int first=mesh.currentVertCount;Vertex(center,tint);
        for(int i=0;i<=40;i++){float a=i*Mathf.PI*2/40;Vertex(center+new Vector2(Mathf.Cos(a)*radius.x,Mathf.Sin(a)*radius.y),Alpha(tint,0));}
        for(int i=0;i<40;i++)mesh.AddTriangle(first,first+i+1,first+i+2);
    }

    /// <summary>
    /// A vertical diamond whose height is 1.7 times its half-width.
    /// </summary>
    void Diamond(Vector2 p,float radius,Color tint)
    {
        Four(p+Vector2.up*radius*1.7f,p+Vector2.right*radius,p-Vector2.up*radius*1.7f,p-Vector2.right*radius,tint,tint,tint,tint);
    }

    /// <summary>
    /// Fills a simple polygon from flat x,y pairs by ear clipping, like CharacterBossCurve but with
    /// a looser 0.001 tolerance. Fewer than three points draw nothing. If no ear is found, the loop
    /// stops and any vertices left get no triangles.
    /// </summary>
    void Poly(Color tint,params float[] xy)
    {
        int n=xy.Length/2;if(n<3)return;int baseV=mesh.currentVertCount;int[] indices=new int[n];
        float signedArea=0;
        for(int i=0;i<n;i++){indices[i]=i;Vertex(new Vector2(xy[i*2],xy[i*2+1]),tint);int next=(i+1)%n;signedArea+=xy[i*2]*xy[next*2+1]-xy[next*2]*xy[i*2+1];}
        // The signed area's sign normalizes the winding, so either order of points works. The
        // guard of n squared bounds the loop.
        float counterclockwise=signedArea>=0?1:-1;int remaining=n;int guard=n*n;
        while(remaining>2&&guard-->0)
        {
            bool clipped=false;
            for(int i=0;i<remaining;i++)
            {
                int a=indices[(i+remaining-1)%remaining],b=indices[i],c=indices[(i+1)%remaining];
                Vector2 pa=new Vector2(xy[a*2],xy[a*2+1]),pb=new Vector2(xy[b*2],xy[b*2+1]),pc=new Vector2(xy[c*2],xy[c*2+1]);
                float orientation=Cross(pb-pa,pc-pb)*counterclockwise;
                if(orientation<=.001f)continue;
                bool insideAnotherPoint=false;
                for(int test=0;test<remaining;test++)
                {
                    int candidate=indices[test];if(candidate==a||candidate==b||candidate==c)continue;
                    Vector2 p=new Vector2(xy[candidate*2],xy[candidate*2+1]);
                    if(Cross(pb-pa,p-pa)*counterclockwise>.001f&&Cross(pc-pb,p-pb)*counterclockwise>.001f&&Cross(pa-pc,p-pc)*counterclockwise>.001f){insideAnotherPoint=true;break;}
                }
                if(insideAnotherPoint)continue;
                mesh.AddTriangle(baseV+a,baseV+b,baseV+c);
                for(int move=i;move<remaining-1;move++)indices[move]=indices[move+1];remaining--;clipped=true;break;
            }
            if(!clipped)break;
        }
    }
    /// <summary>
    /// Mirrors x about 1920 in place before filling, so an array passed in directly comes back
    /// flipped. Calls with literal arguments get a fresh params array each time.
    /// </summary>
    void SidePoly(bool mirror,Color tint,params float[] xy)
    {
        if(mirror)for(int i=0;i<xy.Length;i+=2)xy[i]=ArtWidth-xy[i];
        Poly(tint,xy);
    }
    void SideLine(bool mirror,Vector2 a,Vector2 b,float width,Color tint)
    {
        if(mirror){a.x=ArtWidth-a.x;b.x=ArtWidth-b.x;}
        Line(a,b,width,tint);
    }
    /// <summary>
    /// Builds a quad from a to b with half the width on each side of the line. Equal end points
    /// give a zero-width quad.
    /// </summary>
    void Line(Vector2 a,Vector2 b,float width,Color tint)
    {
        Vector2 n=new Vector2(-(b-a).y,(b-a).x).normalized*width*.5f;
        Four(a+n,b+n,b-n,a-n,tint,tint,tint,tint);
    }
    /// <summary>
    /// Solid rectangle given by a corner and a size, in art units.
    /// </summary>
    void Quad(float x,float y,float w,float h,Color tint) { GradientQuad(x,y,x+w,y+h,tint,tint); }
    /// <summary>
    /// The top corners get upper and the bottom corners get lower, so colour blends vertically.
    /// </summary>
    void GradientQuad(float left,float top,float right,float bottom,Color upper,Color lower)
    {
        Four(new Vector2(left,top),new Vector2(right,top),new Vector2(right,bottom),new Vector2(left,bottom),upper,upper,lower,lower);
    }
    /// <summary>
    /// a and b take upper and c and d take lower; the order of points controls the gradient's
    /// direction.
    /// </summary>
    void GradientPoly(Color upper,Color lower,Vector2 a,Vector2 b,Vector2 c,Vector2 d)
    {
        Four(a,b,c,d,upper,upper,lower,lower);
    }
    /// <summary>
    /// Adds four vertices as a quad split along the a to c diagonal, so a, b, c and d should go
    /// around the shape in order.
    /// </summary>
    void Four(Vector2 a,Vector2 b,Vector2 c,Vector2 d,Color ca,Color cb,Color cc,Color cd)
    {
        int first=mesh.currentVertCount;
        Vertex(a,ca);Vertex(b,cb);Vertex(c,cc);Vertex(d,cd);
        mesh.AddTriangle(first,first+1,first+2);
        mesh.AddTriangle(first,first+2,first+3);
    }
    /// <summary>
    /// The single path into the mesh. It adds the right-hand offset if flagged and, on the Enemy
    /// layer, the arm pose, body pose and hit flash, then maps the art point into bounds. Because
    /// the Layer check is here, the boss helpers move only when Layer is Enemy.
    /// </summary>
    void Vertex(Vector2 point,Color tint)
    {
        if(drawingRightHand)point+=RightHandOffset;
        if(Layer==ArtLayer.Enemy)
        {
            if(drawingBossArm)point=PoseBossArm(point,bossArmMirrored);
            point=PoseBossPoint(point);
            // On the Enemy layer, Hit blends each colour up to 60% toward a fixed flash colour;
            // the target reuses the vertex alpha, so transparency is unchanged.
            tint=UnityEngine.Color.Lerp(tint,C("E9F9FF",tint.a),Hit*.6f);
        }
        UIVertex v=UIVertex.simpleVert;
        // Art x 0 to 1920 maps across the rect width, and art y 0 at the top maps to bounds.yMax.
        // With bounds from (0,0) to (960,540), art (960,540) lands at (480,270).
        v.position=new Vector3(bounds.xMin+point.x/ArtWidth*bounds.width,bounds.yMax-point.y/ArtHeight*bounds.height,0);
        // Multiplying by the Graphic's color tints and fades every layer through that single
        // property.
        tint*=color;v.color=tint;mesh.AddVert(v);
    }
    /// <summary>
    /// z part of the 2D cross product: positive when b turns counterclockwise from a in standard
    /// axes.
    /// </summary>
    static float Cross(Vector2 a,Vector2 b){return a.x*b.y-a.y*b.x;}
    /// <summary>
    /// Fractional part using Floor, so negative inputs also give a value in [0,1).
    /// </summary>
    static float Frac(float value) { return value-Mathf.Floor(value); }
    /// <summary>
    /// Multiplies the existing alpha rather than replacing it, so repeated fades compound.
    /// </summary>
    static Color Alpha(Color value,float opacity) { value.a*=opacity; return value; }
    /// <summary>
    /// Parses six hex digits behind a "#" prefix, then sets alpha to opacity, replacing any parsed
    /// alpha.
    /// </summary>
    static Color C(string hex,float opacity=1)
    {
        ColorUtility.TryParseHtmlString("#"+hex,out Color color); color.a=opacity; return color;
    }
    /// <summary>
    /// A 2D frame: Point maps local x along Across and local y along Forward from Origin. Flipping
    /// Across mirrors every shape drawn in the frame.
    /// </summary>
    struct CharacterPartFrame
    {
        public Vector2 Origin,Forward,Across;
        public Vector2 Point(float x,float y) { return Origin+Across*x+Forward*y; }
        public Vector2 Point(Vector2 point) { return Point(point.x,point.y); }
    }
    /// <summary>
    /// Solved arm joints. Hand's origin is the clamped wrist, and its forward axis points toward
    /// the fingertip.
    /// </summary>
    struct CharacterArmPose
    {
        public Vector2 Shoulder,Elbow;
        public CharacterPartFrame Hand;
    }
    /// <summary>
    /// Sampled outline and triangle indices into Points, built once by CharacterBossCurve and then
    /// shared by every draw of that contour.
    /// </summary>
    sealed class CharacterBossContour
    {
        internal readonly Vector2[] Points;
        internal readonly int[] Triangles;
        internal CharacterBossContour(Vector2[] points,int[] triangles)
        {
            Points=points;Triangles=triangles;
        }
    }
}
