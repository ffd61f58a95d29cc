/*
 * Holds a fixed table of contract definitions, one per id from 1 to 100, and exposes it as a
 * read-only list or by id. Each entry carries only an id, a name and an objective text. Category,
 * difficulty, rank floor, the multiplayer flag and the encounter flag are all computed from the id
 * by ContractDefinition. ContractEligibility reads this table through Get and All, so the id
 * numbering here ties each contract to its capability needs and its world checks.
 */
using System;
using System.Collections.Generic;

namespace Sysavan.Gartatia.Core;

/// <summary>
/// Canonical metadata for the first 100 Path of Doom challenge contracts.
/// </summary>
public static class ContractCatalog
{
    /// <summary>
    /// Array position must equal id minus one, because Get indexes by id-1 and never checks the
    /// stored Id. Inserting, removing or reordering an entry would return the wrong contract for
    /// every later id. Entries run in blocks of ten, which Category turns into 0 to 9: melee,
    /// movement, low health, exploration, shrines, gold and items, afflictions, familiars, special
    /// events, then contracts naming allies or teammates, which is why MultiplayerOnly starts at
    /// 91. Names and objectives are display text; no check in ContractEligibility parses them.
    /// </summary>
    static readonly ContractDefinition[] definitions = new[]
    {
        new ContractDefinition(1,"Sword Dancer","Strike four different enemies within eight seconds."),
        new ContractDefinition(2,"Perfect Form","Complete three full melee combos without missing an attack."),
        new ContractDefinition(3,"Death from Above","Kill three enemies using aerial attacks."),
        new ContractDefinition(4,"One Against Many","Hit five enemies with a single sweeping attack."),
        new ContractDefinition(5,"The Duelist","Defeat an elite with melee and its automatic on-hit effects. Do not use other damaging abilities."),
        new ContractDefinition(6,"Relentless Assault","Maintain 12 consecutive successful melee contacts without taking damage."),
        new ContractDefinition(7,"Clean Execution","Finish an enemy using the final strike of Gartatia's melee combo."),
        new ContractDefinition(8,"A Moment's Weakness","Defeat an enemy within five seconds of its attack missing Gartatia."),
        new ContractDefinition(9,"Changing Partners","Alternate attacks between two enemies until both have been defeated."),
        new ContractDefinition(10,"Death by a Thousand Cuts","Land 15 separate melee attacks against one sufficiently durable enemy."),
        new ContractDefinition(11,"Falling Star","Strike an enemy after descending at least 12 meters."),
        new ContractDefinition(12,"Never Stop Moving","Sprint 250 meters and defeat five enemies along the way."),
        new ContractDefinition(13,"Aerial Supremacy","Land six attacks without touching the ground."),
        new ContractDefinition(14,"Hit and Run","Attack an enemy, retreat at least 20 meters, and return to finish it."),
        new ContractDefinition(15,"The High Road","Reach a designated elevated point on the current stage."),
        new ContractDefinition(16,"Chain Grapple","Successfully grapple three different targets or surfaces consecutively."),
        new ContractDefinition(17,"Close the Distance","Kill a ranged attacker within five seconds of approaching from at least 25 meters away."),
        new ContractDefinition(18,"Behind You","Teleport using Path of Shadows and immediately attack an enemy."),
        new ContractDefinition(19,"Death on the Move","Kill three enemies without remaining in the same five-meter area for more than three seconds."),
        new ContractDefinition(20,"The Long Descent","Defeat an enemy during a controlled glide from an elevated position."),
        new ContractDefinition(21,"Brink of Death","Survive for 20 seconds below 25% health while enemies are nearby."),
        new ContractDefinition(22,"Blood Price","Lose at least 50% maximum health to enemy attacks, then defeat three enemies without dying."),
        new ContractDefinition(23,"A Second Wind","Recover 40% maximum health after falling below 30%."),
        new ContractDefinition(24,"No Mercy","Defeat an elite without receiving healing during the encounter."),
        new ContractDefinition(25,"Outnumbered","Survive 20 seconds with at least eight enemies within 15 meters."),
        new ContractDefinition(26,"The Last Laugh","Kill the enemy responsible for Gartatia's most recent significant damage."),
        new ContractDefinition(27,"Pain Is Temporary","Survive three attacks from an elite, then defeat it."),
        new ContractDefinition(28,"Against All Odds","Kill five enemies while remaining below 35% health."),
        new ContractDefinition(29,"Unbroken","Kill ten consecutive enemies without taking damage."),
        new ContractDefinition(30,"A Dangerous Bargain","Sacrifice health at a Shrine of Blood and defeat an enemy before fully recovering."),
        new ContractDefinition(31,"The Wanderer","Discover three widely separated marked locations."),
        new ContractDefinition(32,"Hidden Riches","Locate and open a chest inside a designated region."),
        new ContractDefinition(33,"Treasure Hunter","Acquire rewards from three different container categories."),
        new ContractDefinition(34,"Trailblazer","Reach a randomly selected location at least 100 meters from the player's starting position."),
        new ContractDefinition(35,"Scavenger","Break four eligible environmental containers."),
        new ContractDefinition(36,"Surveyor","Ping three different categories of interactables."),
        new ContractDefinition(37,"The Hunt Begins","Locate a randomly marked enemy."),
        new ContractDefinition(38,"A Change of Scenery","Travel between three marked points without teleporting."),
        new ContractDefinition(39,"Race Against Darkness","Collect three temporary shadow fragments scattered across a reachable area."),
        new ContractDefinition(40,"Uncharted Territory","Locate and approach the teleporter before its encounter begins."),
        new ContractDefinition(41,"Tempting Fate","Successfully obtain an item from a Shrine of Chance."),
        new ContractDefinition(42,"Misfortune's Favorite","Fail two consecutive Shrine of Chance rolls."),
        new ContractDefinition(43,"Trial by Combat","Activate a Shrine of Combat and defeat its summoned enemies."),
        new ContractDefinition(44,"Sacred Ground","Activate a Shrine of the Woods and recover health through its effect."),
        new ContractDefinition(45,"The Mountain Calls","Activate a Shrine of the Mountain and complete the empowered teleporter encounter."),
        new ContractDefinition(46,"High Stakes","Activate two different shrine categories."),
        new ContractDefinition(47,"The Cost of Power","Open a Void Cradle and survive the encounter."),
        new ContractDefinition(48,"Fortune Favors the Bold","Complete a Shrine of Combat encounter without dropping below half health."),
        new ContractDefinition(49,"Make an Offering","Successfully interact with an eligible resource-consuming object, such as a Cleansing Pool."),
        new ContractDefinition(50,"Shrine Champion","Complete a shrine-triggered challenge under a temporary combat restriction."),
        new ContractDefinition(51,"Spendthrift","Spend a stage-scaled amount of gold."),
        new ContractDefinition(52,"Frugal Adventurer","Earn enough gold for a chest and purchase it within ten seconds."),
        new ContractDefinition(53,"Recycling Day","Scrap an item and use the scrap in a 3D Printer."),
        new ContractDefinition(54,"Quality over Quantity","Acquire an item of a higher tier than the last item collected."),
        new ContractDefinition(55,"An Unexpected Ally","Purchase a drone and have it assist in defeating three enemies."),
        new ContractDefinition(56,"Equipment Specialist","Successfully activate equipment twice during combat."),
        new ContractDefinition(57,"Lucky Find","Obtain an uncommon-or-better item from a freshly opened container."),
        new ContractDefinition(58,"The Collector","Acquire three items through three different sources."),
        new ContractDefinition(59,"Calculated Investment","Purchase a multishop item and defeat enemies using an eligible effect associated with the purchase."),
        new ContractDefinition(60,"Fortune's Turn","Use a 3D Printer and complete a subsequent combat challenge."),
        new ContractDefinition(61,"Slow Death","Kill an enemy through affliction damage rather than direct attacks."),
        new ContractDefinition(62,"Spread the Suffering","Afflict four enemies simultaneously."),
        new ContractDefinition(63,"Patient Hunter","Afflict an enemy and allow the affliction to kill it without further attacks for five seconds."),
        new ContractDefinition(64,"A Feast of Blood","Recover a specified amount of health through Blood essence abilities."),
        new ContractDefinition(65,"Harvest Season","Successfully affect three valid targets or corpses through Blood Harvest."),
        new ContractDefinition(66,"Layered Misery","Maintain multiple distinct afflictions on a durable target simultaneously."),
        new ContractDefinition(67,"An Unpaid Debt","Defeat an elite after applying a specified amount of Punition."),
        new ContractDefinition(68,"Final Judgment","Successfully use Verdict against an afflicted elite."),
        new ContractDefinition(69,"The Inexorable End","Maintain an escalating Doom affliction on a qualifying enemy."),
        new ContractDefinition(70,"Master of Affliction","Defeat three enemies using three different unlocked essence attacks."),
        new ContractDefinition(71,"Shadow Exchange","Teleport to Shade and defeat an enemy within five seconds."),
        new ContractDefinition(72,"Two Against One","Have Gartatia and Shade both damage the same enemy before it dies."),
        new ContractDefinition(73,"Dark Reconnaissance","Send Shade to investigate a marked location."),
        new ContractDefinition(74,"The Reaper's Grasp","Gather two enemies through Gartatia's Reaper power and restrain them for four seconds."),
        new ContractDefinition(75,"A Loyal Shadow","Keep a manifested Shade alive for 60 seconds while actively fighting."),
        new ContractDefinition(76,"Ritual Under Fire","Complete a familiar summoning ritual with enemies nearby."),
        new ContractDefinition(77,"Blood Companion","Have Colin successfully damage or defeat designated enemies."),
        new ContractDefinition(78,"Guardian of Doom","Have Gordon's shielding prevent three incoming attacks."),
        new ContractDefinition(79,"The Perfect Partnership","Use two familiars to contribute to defeating the same elite."),
        new ContractDefinition(80,"The Threefold Pact","Have Shade, Colin, and Gordon all contribute to one combat encounter."),
        new ContractDefinition(81,"The Cursed Bounty","An enemy becomes empowered and marked. Hunt it down before its curse expires."),
        new ContractDefinition(82,"Circle of Judgment","A glowing circle appears. Remain inside it for 25 seconds while fighting."),
        new ContractDefinition(83,"The Fugitive","A designated enemy attempts to escape toward a marked location. Intercept and defeat it."),
        new ContractDefinition(84,"Blood Contract","Voluntarily sacrifice 35% health to summon an empowered enemy and defeat it."),
        new ContractDefinition(85,"The Shadow Chase","Three temporary shadow apparitions appear in sequence. Reach each before it vanishes."),
        new ContractDefinition(86,"Doom Approaches","Nearby enemies receive temporary speed increases. Survive for 40 seconds and defeat a marked target."),
        new ContractDefinition(87,"The Sealed Blade","Temporarily disable a selected unlocked active skill and defeat an elite without it."),
        new ContractDefinition(88,"The Executioner's Trial","Defeat a marked elite using a specified finishing method."),
        new ContractDefinition(89,"The Mirror Trial","Fight an empowered enemy equipped with adapted versions of Gartatia's abilities."),
        new ContractDefinition(90,"The Last Stand","Survive several waves of enemies while restricted to a shrinking battlefield."),
        new ContractDefinition(91,"Shared Victory","Gartatia and an allied player must both damage an elite before its death."),
        new ContractDefinition(92,"Defender","Kill three enemies currently targeting a teammate."),
        new ContractDefinition(93,"Brothers in Arms","Defeat five enemies while fighting near an ally."),
        new ContractDefinition(94,"A Timely Rescue","Defeat an enemy immediately after it significantly damages an ally."),
        new ContractDefinition(95,"Coordinated Assault","Two allied players strike the same enemy within two seconds."),
        new ContractDefinition(96,"Guardian's Duty","Use a valid defensive power to prevent damage to an ally."),
        new ContractDefinition(97,"Mutual Sacrifice","Two players contribute health to a special contract event and survive the encounter."),
        new ContractDefinition(98,"The Escort","Keep a purchased drone alive while the team defeats a designated enemy group."),
        new ContractDefinition(99,"United Front","Have three allied damage sources contribute to killing a marked elite."),
        new ContractDefinition(100,"Against the World","Complete a special enemy wave with every participating teammate surviving.")
    };

    /// <summary>
    /// Wraps the same array on every call without copying it. Callers see the entries in id order
    /// and cannot replace them through the list. Available iterates this property, which is why its
    /// result comes out sorted by ascending id. The wrapper is rebuilt on each access, so holding
    /// one reference across a loop avoids a small allocation per call.
    /// </summary>
    public static IReadOnlyList<ContractDefinition> All => Array.AsReadOnly(definitions);

    /// <summary>
    /// Looks up one definition in constant time by treating the id as a 1-based position. Example:
    /// Get(1) reads definitions[0], Sword Dancer, and Get(100) reads definitions[99], Against the
    /// World. ContractEligibility.Allows calls this before any other check, so an invalid id passed
    /// there surfaces as the exception thrown here rather than as a false result.
    /// </summary>
    public static ContractDefinition Get(int id)
    {
        // The bounds are written as 1 and 100 rather than read from the array length, so this
        // guard and the table must change together. Zero, negative ids and ids of 101 or more all
        // throw ArgumentOutOfRangeException naming the id parameter.
        if(id<1||id>100){throw new ArgumentOutOfRangeException(nameof(id));}
        // Returns the shared instance, not a copy. ContractDefinition exposes only getters, so one
        // caller cannot alter what another sees. Example: Get(45) yields The Mountain Calls, with
        // Category (45-1)/10=4 and Difficulty 2 from the explicit id list, hence MinimumRank Iron.
        // MultiplayerOnly is false, and Encounter is false because 45 is not among its ids.
        return definitions[id-1];
    }
}
