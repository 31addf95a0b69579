/*
 * Builds ready-to-run PlayMaker actions for scenario steps: messages, tests, tiles, camera,
 * variables, branching, enemies, rewards and endings. Every builder goes through Nova, which
 * creates the action, resets it, applies the caller's settings and then reflectively fills any
 * public reference field still null. As a result, actions made here have no null lists or wrapper
 * objects except where content is required. The value helpers (Var, VarB, I, B, Ev, Txt, Obj) wrap
 * names and constants into PlayMaker types. Variables and events are linked by name only, so the
 * FSM that runs the action must declare them.
 */
using System;
using System.Linq;
using System.Reflection;
using FFG.Common;
using FFG.Common.Actions;
using FFG.JIME;
using FFG.JIME.Actions;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using A = JiMEHistorias.Acoes;

namespace JiMEHistorias
{
    /// Ajudantes para escrever roteiros PlayMaker sem decorar construtores.
    public static class Acoes
    {
        /// Cria uma ação já com todos os campos de referência preenchidos.
        public static T Nova<T>(Action<T> cfg = null) where T : FsmStateAction, new()
        {
            T a = new T();
            a.Reset(); // é o que o PlayMaker faz ao criar a ação na interface
            // The settings run before the filling pass, so fields they set are kept and only
            // fields left null get empty defaults. The pass still walks into objects the settings
            // created and fills their own null fields.
            if (cfg != null) cfg(a);
            Preencher(a, 0);
            return a;
        }

        /// <summary>
        /// Gives every null public instance field an empty value: a zero-length array, or a new
        /// object when the type is concrete and has a parameterless constructor. Any other null
        /// field stays null. It then descends into the value, at most five levels below the action
        /// (nivel 0 to 5), which also ends a loop between objects that point at each other.
        /// </summary>
        private static void Preencher(object o, int nivel)
        {
            if (o == null || nivel > 5) return;
            foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                // Readonly and const fields cannot be assigned, so they are passed over.
                if (f.IsInitOnly || f.IsLiteral) continue;
                Type t = f.FieldType;
                object v = f.GetValue(o);

                // O que precisa de conteúdo não é preenchido: objeto do Unity,
                // texto, número e evento de roteiro.
                if (typeof(UnityEngine.Object).IsAssignableFrom(t) || t == typeof(string) ||
                    t.IsPrimitive || t.IsEnum || t == typeof(FsmEvent)) continue;

                if (v == null)
                {
                    // A null array becomes an empty one of its element type, so code that loops
                    // over it sees no items instead of a null.
                    if (t.IsArray) v = Array.CreateInstance(t.GetElementType(), 0);
                    else if (!t.IsAbstract && !t.IsInterface && t.GetConstructor(Type.EmptyTypes) != null)
                        v = Activator.CreateInstance(t);
                    else continue;
                    f.SetValue(o, v);
                }
                // PlayMaker variable wrappers such as FsmInt get a fresh instance when null, but
                // their own fields are never walked.
                if (v is NamedVariable) continue;

                // Only items of an array that already existed are filled; new arrays are empty.
                // Value-type fields are not descended into, because GetValue returns a boxed copy
                // and changes to it would not reach the field.
                if (v is Array arr)
                {
                    foreach (object item in arr)
                        if (item != null && !(item is NamedVariable) && !(item is UnityEngine.Object)) Preencher(item, nivel + 1);
                }
                else if (!t.IsValueType) Preencher(v, nivel + 1);
            }
        }

        // ---- Valores ----
        public static FsmInt Var(string nome) { FsmInt a = new FsmInt { UseVariable = true }; a.SetName(nome); return a; }
        public static FsmBool VarB(string nome) { FsmBool a = new FsmBool { UseVariable = true }; a.SetName(nome); return a; }
        public static FsmInt I(int v) { return new FsmInt { Value = v }; }
        public static FsmBool B(bool v) { return new FsmBool { Value = v }; }
        /// <summary>
        /// Looks the event up by its name; the same name always gives the event that transitions in
        /// the FSM use.
        /// </summary>
        public static FsmEvent Ev(string nome) { return FsmEvent.GetFsmEvent(nome); }
        public static IA_LocalizationPacket Txt(string chave) { return new IA_LocalizationPacket(chave); }
        public static FsmGameObject Obj(GameObject go) { return new FsmGameObject { Value = go }; }

        // ---- Mensagens na tela ----
        public static DisplayMessage Msg(string chave)
        {
            return Nova<DisplayMessage>(a => a.Message = A.Txt(chave));
        }
        public static DisplayMessageMultipleChoice Escolha(string chave, string cancelar, params (string, string)[] opcoes)
        {
            return Nova<DisplayMessageMultipleChoice>(a =>
            {
                a.Message = A.Txt(chave);
                // Each option is a pair (localization key, event name), kept in the given order;
                // picking it sends that event.
                a.Choices = opcoes.Select(o => new MessageChoiceItem
                {
                    Localization = new LocalizationPacket(o.Item1),
                    Event = A.Ev(o.Item2),
                    Requirement = new FsmBool()
                }).ToArray();
                // With a cancel key, the cancel item sends CANCEL. With null, an item is still
                // set, but with an empty key and no event, since the filling pass leaves FsmEvent
                // fields null.
                a.CancelChoice = cancelar != null
                    ? new MessageChoiceItem { Localization = new LocalizationPacket(cancelar), Event = A.Ev("CANCEL"), Requirement = new FsmBool() }
                    : new MessageChoiceItem { Localization = new LocalizationPacket(""), Requirement = new FsmBool() };
            });
        }
        public static DisplayMessageCancelConfirm Confirmar(string chave, string rotuloConfirmar = "UI_INTERACT")
        {
            return Nova<DisplayMessageCancelConfirm>(a =>
            {
                a.Message = A.Txt(chave);
                // The confirm label defaults to UI_INTERACT; the cancel label is always UI_CANCEL.
                a.ConfirmLabel = new LocalizationPacket(rotuloConfirmar);
                a.CancelLabel = new LocalizationPacket("UI_CANCEL");
            });
        }
        public static DisplayMessageChallenge Teste(string chave, string varSoma, params (FsmInt, string)[] pares)
        {
            return Nova<DisplayMessageChallenge>(a =>
            {
                a.Message = A.Txt(chave);
                a.Sum = A.Var(varSoma);
                a.ResultPairs = pares.Select(p => new DisplayMessageChallenge.ChallengeResultPairs { Sum = p.Item1, Event = A.Ev(p.Item2) }).ToArray();
            });
        }

        // ---- Tabuleiro ----
        public static SetObjective Objetivo(string chave)
        {
            return Nova<SetObjective>(a => a.Message = A.Txt(chave));
        }
        public static GetStartTileId PecaInicial(string var)
        {
            return Nova<GetStartTileId>(a => a.storeValue = A.Var(var));
        }
        /// Vira a peça.
        public static RevealTile RevelarPeca(string varPeca)
        {
            // The tile number is read from the named variable, such as one filled by PecaInicial
            // or PecaDesteNo; the camera is moved to the tile.
            return Nova<RevealTile>(a => { a.TileId = A.Var(varPeca); a.FocusCamera = A.B(true); a.SpecifyGameObject = A.B(false); });
        }
        public static HighlightTileSpace DestacarEspaco(string varPeca, int espaco)
        {
            return Nova<HighlightTileSpace>(a =>
            {
                a.TileId = A.Var(varPeca); a.FocusCamera = A.B(true); a.SpecifyIndex = A.B(true);
                a.IndexSpace = A.I(espaco); a.SpecifyGameObject = A.B(false);
            });
        }
        /// Explora a peça indicada.
        public static ExploreTile Explorar(string varPeca, string mensagem = null, bool pularIntro = false,
                                    bool semInspiracao = true, bool pularFim = true, bool semVizinhas = true)
        {
            return Nova<ExploreTile>(a =>
            {
                a.TileId = A.Var(varPeca);
                // By default exploration skips the adjacent-section event and the outro, and gives
                // no inspiration.
                a.SkipAdjacentSectionEvent = A.B(semVizinhas);
                // OverrideDefaultIntro is only set when a custom message is given, and it is the
                // opposite of pularIntro. So a custom message with the intro skipped leaves the
                // override off.
                if (mensagem != null) { a.MessageOverride = A.Txt(mensagem); a.OverrideDefaultIntro = A.B(!pularIntro); }
                a.SkipIntro = A.B(pularIntro);
                a.NoInspiration = A.B(semInspiracao);
                a.SkipOutro = A.B(pularFim);
            });
        }
        public static IsTileExplored PecaExplorada(string varPeca, string seSim, string seNao)
        {
            return Nova<IsTileExplored>(a => { a.TileId = A.Var(varPeca); a.SpecifyGameObject = A.B(false); a.TrueEvent = A.Ev(seSim); a.FalseEvent = A.Ev(seNao); });
        }
        /// Mostra a seção, deixando de fora a peça indicada.
        public static SetSectionVisibility MostrarSecaoSem(int id, string varPeca)
        {
            // The ignore list holds one variable reference, so the tile excluded is whichever
            // number that variable holds when the action runs.
            return Nova<SetSectionVisibility>(a => { a.SectionId = A.I(id); a.IsVisible = A.B(true); a.TileIdsToIgnore = new FsmInt[] { A.Var(varPeca) }; });
        }
        /// Lê o número da peça deste nó.
        public static GetTileId PecaDesteNo(string var)
        {
            return Nova<GetTileId>(a => { a.Self = A.B(true); a.storeValue = A.Var(var); });
        }
        public static SetSectionVisibility MostrarSecao(int id)
        {
            return Nova<SetSectionVisibility>(a => { a.SectionId = A.I(id); a.IsVisible = A.B(true); });
        }

        // ---- Câmera ----
        /// Leva a câmera até algo.
        public static FocusCameraOnObjects Focar(GameObject alvo)
        {
            return Nova<FocusCameraOnObjects>(a =>
            {
                a.GameObjects = new FsmGameObject[] { A.Obj(alvo) };
                a.OverrideDefaults = A.B(false);
            });
        }

        // ---- Aventura ----
        public static HideThisNode EsconderNo() { return Nova<HideThisNode>(); }
        public static RevealNode RevelarNo() { return Nova<RevealNode>(a => { a.Highlight = A.B(true); a.Animate = A.B(true); }); }
        public static FinishProcessingEvent FimProcessamento() { return Nova<FinishProcessingEvent>(); }
        public static FinishFSM FimRoteiro() { return Nova<FinishFSM>(); }
        public static SetIntValue DefInt(string var, FsmInt valor) { return Nova<SetIntValue>(a => { a.intVariable = A.Var(var); a.intValue = valor; }); }
        public static IntAdd Somar(string var, int valor) { return Nova<IntAdd>(a => { a.intVariable = A.Var(var); a.add = A.I(valor); }); }
        public static IntOperator SomarVar(string var, string outra)
        {
            // The result goes back into the first variable: SomarVar("x","y") with x=2 and y=5
            // leaves x=7.
            return Nova<IntOperator>(a => { a.integer1 = A.Var(var); a.integer2 = A.Var(outra); a.operation = IntOperator.Operation.Add; a.storeResult = A.Var(var); });
        }
        /// Separa fácil de difícil; a aventura segue o caminho normal.
        public static DifficultySwitch Dificuldade(string normal, string dificil)
        {
            // The Adventure event is the same as the normal one, so that mode goes down the normal
            // branch.
            return Nova<DifficultySwitch>(a => { a.Normal = A.Ev(normal); a.Hard = A.Ev(dificil); a.Adventure = A.Ev(normal); });
        }
        public static IntOperator Multiplicar(string var, int fator, string destino)
        {
            // Multiplicar("pts",2,"total") with pts=3 stores 6 in total; pts itself is not
            // changed.
            return Nova<IntOperator>(a => { a.integer1 = A.Var(var); a.integer2 = A.I(fator); a.operation = IntOperator.Operation.Multiply; a.storeResult = A.Var(destino); });
        }
        public static IntSwitch Comparar(string var, params (int, string)[] casos)
        {
            // Both arrays are built from casos in the same order, so value i sends event i.
            // Comparar("x",(1,"UM"),(2,"DOIS")) with x=2 sends DOIS.
            return Nova<IntSwitch>(a => { a.intVariable = A.Var(var); a.compareTo = casos.Select(c => A.I(c.Item1)).ToArray(); a.sendEvent = casos.Select(c => A.Ev(c.Item2)).ToArray(); });
        }
        public static SetBoolValue DefBool(string var, bool valor) { return Nova<SetBoolValue>(a => { a.boolVariable = A.VarB(var); a.boolValue = A.B(valor); }); }
        public static BoolTest TestarBool(string var, string seSim, string seNao) { return Nova<BoolTest>(a => { a.boolVariable = A.VarB(var); a.isTrue = A.Ev(seSim); a.isFalse = A.Ev(seNao); }); }
        public static SendEventByName Avisar(string ev)
        {
            return Nova<SendEventByName>(a =>
            {
                // Broadcasts the event by name to all FSMs, this one included, with no delay.
                a.eventTarget = new FsmEventTarget { target = FsmEventTarget.EventTarget.BroadcastAll, excludeSelf = A.B(false), sendToChildren = A.B(false) };
                a.sendEvent = new FsmString { Value = ev };
                a.delay = new FsmFloat { Value = 0f };
            });
        }
        /// <summary>
        /// inclusiveMax is on, so Sortear(1,6,"d") can store any of 1 to 6, and repeats are
        /// allowed.
        /// </summary>
        public static RandomInt Sortear(int min, int max, string destino) { return Nova<RandomInt>(a => { a.min = A.I(min); a.max = A.I(max); a.inclusiveMax = true; a.storeResult = A.Var(destino); a.noRepeat = A.B(false); }); }

        /// Olha se o herói de um certo tipo está na campanha.
        public static CheckHero TemHeroi(HeroModel heroi, string seSim, string seNao, string varIndice = null)
        {
            // Without varIndice the result index is a fixed -1, not a variable, so the index found
            // is not stored anywhere.
            return Nova<CheckHero>(a => { a.hero = heroi; a.HeroInPlayEvent = A.Ev(seSim); a.HeroNotInPlayEvent = A.Ev(seNao); a.ResultIndex = varIndice != null ? A.Var(varIndice) : new FsmInt { Value = -1 }; });
        }
        /// O jogador escolhe qual herói (devolve o número do lugar dele).
        public static DisplayMessagePlayerChoice EscolherHeroi(string chave, string varIndice)
        {
            return Nova<DisplayMessagePlayerChoice>(a => { a.Message = A.Txt(chave); a.PlayerIndex = A.Var(varIndice); a.CanSkip = A.B(false); });
        }
        public static IntCompare IntIgual(string var1, string var2, string seIgual, string seDiferente)
        {
            // Less-than and greater-than both send seDiferente, turning the three-way compare into
            // equal or not equal.
            return Nova<IntCompare>(a => { a.integer1 = A.Var(var1); a.integer2 = A.Var(var2); a.equal = A.Ev(seIgual); a.lessThan = A.Ev(seDiferente); a.greaterThan = A.Ev(seDiferente); });
        }

        // ---- Inimigos ----
        public static AddThreatEvent Ameaca(GameObject evento) { return Nova<AddThreatEvent>(a => a.ThreatEvent = A.Obj(evento)); }
        public static SpawnRandomEnemyGroups InimigosAleatorios(string chave, string varPontos)
        {
            return Nova<SpawnRandomEnemyGroups>(a => { a.Message = A.Txt(chave); a.Points = A.Var(varPontos); a.MessageLocation = PopupOptions.PopupCenterOn.BattleToManager; });
        }
        public static SpawnEnemyGroup Inimigo(string chave, EnemyModel modelo, int tamanho, GameObject logica = null)
        {
            return Nova<SpawnEnemyGroup>(a =>
            {
                // The group size is fixed by tamanho and its cost is ignored, so the count does
                // not depend on points.
                a.Message = A.Txt(chave); a.GroupToSpawn = modelo; a.SpecifySize = A.B(true); a.GroupSize = A.I(tamanho); a.IgnoreCost = A.B(true);
                a.FocusCamera = true;
                // Logic is only set when given; otherwise it is left to Reset and the filling
                // pass.
                if (logica != null) a.Logic = A.Obj(logica);
            });
        }

        // ---- Recompensas ----
        public static AwardTitle DarTitulo(TitleModel t, string varIndice)
        {
            return Nova<AwardTitle>(a => { a.Title = t; a.PlayerIndex = A.Var(varIndice); });
        }
        public static AddItemToInventory DarItem(ItemModel m) { return Nova<AddItemToInventory>(a => a.Item = m); }
        /// <summary>
        /// XP and Lore amounts are fixed constants wrapped with I, not read from variables.
        /// </summary>
        public static AwardXP XP(int v) { return Nova<AwardXP>(a => a.XP = A.I(v)); }
        public static AddLore Lore(int v) { return Nova<AddLore>(a => a.Lore = A.I(v)); }
        public static EndGame FimAventura(bool sucesso) { return Nova<EndGame>(a => a.Success = A.B(sucesso)); }
        public static SetNextAdventure ProximaAventura(AdventureModel m) { return Nova<SetNextAdventure>(a => a.Adventure = m); }
        public static ProceedToNextGame SeguirParaProxima() { return Nova<ProceedToNextGame>(); }
        public static EndCampaign FimCampanha(bool vitoria) { return Nova<EndCampaign>(a => a.Victory = A.B(vitoria)); }
    }
}
